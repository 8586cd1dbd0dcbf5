// Stand-in for the game's map data (Celeste.MapData, LevelData, EntityData, DecalData, EntityID): plain data, built from code (no .bin loading).
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Celeste {
    /// <summary>A map (one side of an area): its rooms. Made from code: new MapData(key) { Levels = ... }.</summary>
    public partial class MapData {
        public AreaKey Area;
        public List<LevelData> Levels = new List<LevelData>();

        /// <summary>
        /// Only stores the key; the real constructor loads the map's rooms from its file, while
        /// here Levels must be filled in from code.
        /// </summary>
        public MapData(AreaKey area) { Area = area; }

        /// <summary>Union of the rooms' bounds.</summary>
        public Rectangle Bounds {
            get {
                if (Levels.Count == 0) return Rectangle.Empty;
                Rectangle r = Levels[0].Bounds;
                foreach (LevelData l in Levels) r = Rectangle.Union(r, l.Bounds);
                return r;
            }
        }

        public Rectangle TileBounds {
            get { Rectangle b = Bounds; return new Rectangle(b.X / 8, b.Y / 8, (int)System.Math.Ceiling(b.Width / 8f), (int)System.Math.Ceiling(b.Height / 8f)); }
        }

        public LevelData Get(string levelName) => Levels.FirstOrDefault(l => l.Name == levelName);

        public LevelData GetAt(Vector2 at) => Levels.FirstOrDefault(l => l.Check(at));

        /// <summary>Called when a map is (re)loaded; the stand-in has no files to read, so the data set from code stays.</summary>
        public void Load() => On.HookChain.Invoke(On.Celeste.MapData._Load, (On.Celeste.MapData.orig_Load)(s => s.orig_Load()), this);
        public void orig_Load() { }
    }

    /// <summary>A room: bounds (world pixels), tiles as text rows (one char a tile), spawns (absolute), entities and triggers (room-relative).</summary>
    public partial class LevelData {
        public string Name = "";
        public Rectangle Bounds;
        public string Music = "";
        public bool Dark;
        public Vector2 CameraOffset;
        public string Solids = "";
        public string Bg = "";
        public string FgTiles = "";
        public string BgTiles = "";
        public string ObjTiles = "";
        public List<Vector2> Spawns = new List<Vector2>();
        public List<EntityData> Entities = new List<EntityData>();
        public List<EntityData> Triggers = new List<EntityData>();
        public List<DecalData> FgDecals = new List<DecalData>();
        public List<DecalData> BgDecals = new List<DecalData>();

        public Vector2 Position {
            get => new Vector2(Bounds.X, Bounds.Y);
            set { Bounds.X = (int)value.X; Bounds.Y = (int)value.Y; }
        }

        public Rectangle TileBounds => new Rectangle(Bounds.X / 8, Bounds.Y / 8, (int)System.Math.Ceiling(Bounds.Width / 8f), (int)System.Math.Ceiling(Bounds.Height / 8f));

        public bool Check(Vector2 at) => at.X >= Bounds.Left && at.Y >= Bounds.Top && at.X < Bounds.Right && at.Y < Bounds.Bottom;
    }

    public partial class EntityData {
        public int ID;
        public string Name;
        public LevelData Level;
        public Vector2 Position;
        public int Width;
        public int Height;
        public Vector2[] Nodes;
        public Dictionary<string, object> Values;

        public string Attr(string key, string defaultValue = "") =>
            Values != null && Values.TryGetValue(key, out object v) && v != null ? v.ToString() : defaultValue;

        public float Float(string key, float defaultValue = 0f) {
            if (Values != null && Values.TryGetValue(key, out object v)) {
                if (v is float f) return f;
                if (float.TryParse(System.Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float p)) return p;
            }
            return defaultValue;
        }

        public bool Bool(string key, bool defaultValue = false) {
            if (Values != null && Values.TryGetValue(key, out object v)) {
                if (v is bool b) return b;
                if (bool.TryParse(v?.ToString(), out bool p)) return p;
            }
            return defaultValue;
        }

        public int Int(string key, int defaultValue = 0) {
            if (Values != null && Values.TryGetValue(key, out object v)) {
                if (v is int i) return i;
                if (int.TryParse(v?.ToString(), out int p)) return p;
            }
            return defaultValue;
        }
    }

    public partial class DecalData {
        public string Texture;
        public Vector2 Position;
        public Vector2 Scale = Vector2.One;
        public float Rotation;

        public DecalData Copy() => (DecalData)MemberwiseClone();
    }

    public partial struct EntityID {
        public string Level;
        public int ID;
        public EntityID(string level, int entityId) { Level = level; ID = entityId; }
    }
}
