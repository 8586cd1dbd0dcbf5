// Stand-in for the game's tile types: SolidTiles (a solid Grid over the whole map from the rooms' Solids text), BackgroundTiles, Autotiler (tileset lookup), AnimatedTilesBank.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    /// <summary>The map's solid tiles: one 8×8 cell a tile, over MapData.TileBounds, filled from every room's Solids ('0' and ' ' are empty).</summary>
    public partial class SolidTiles : Solid {
        public Grid Grid;

        public SolidTiles(MapData map) : base(new Vector2(map.TileBounds.X * 8, map.TileBounds.Y * 8), 0f, 0f, true) {
            Rectangle tiles = map.TileBounds;
            Grid = new Grid(tiles.Width, tiles.Height, 8f, 8f);
            foreach (LevelData room in map.Levels) {
                string[] rows = (room.Solids ?? "").Replace("\r", "").Split('\n');
                int ox = room.TileBounds.X - tiles.X, oy = room.TileBounds.Y - tiles.Y;
                for (int y = 0; y < rows.Length && y < room.TileBounds.Height; y++)
                    for (int x = 0; x < rows[y].Length && x < room.TileBounds.Width; x++)
                        if (rows[y][x] != '0' && rows[y][x] != ' ')
                            Grid[ox + x, oy + y] = true;
            }
            Collider = Grid;
            Tag = Tags.Global;
            Depth = -10000;
        }
    }

    public partial class BackgroundTiles : Entity {
        public BackgroundTiles(MapData map) : base(new Vector2(map.TileBounds.X * 8, map.TileBounds.Y * 8)) {
            Tag = Tags.Global;
            Depth = 10000;
        }
    }

    /// <summary>A tileset: tile id → how it is drawn (the stand-in draws nothing, so the entries are opaque).</summary>
    public partial class Autotiler {
        private Dictionary<char, object> lookup = new Dictionary<char, object>();

        public Autotiler(string filename) { }
    }

    /// <summary>The animated decorations a map's tiles can name.</summary>
    public partial class AnimatedTilesBank {
        public struct Animation {
            public int ID;
            public string Name;
            public float Delay;
            public Vector2 Offset;
            public Vector2 Origin;
            public List<MTexture> Frames;
        }

        public Dictionary<string, Animation> AnimationsByName = new Dictionary<string, Animation>();
        public List<Animation> Animations = new List<Animation>();

        public void Add(string name, float delay, Vector2 offset, Vector2 origin, List<MTexture> textures) {
            Animation animation = new Animation { ID = Animations.Count, Name = name, Delay = delay, Offset = offset, Origin = origin, Frames = textures };
            Animations.Add(animation);
            AnimationsByName[name] = animation;
        }
    }
}
