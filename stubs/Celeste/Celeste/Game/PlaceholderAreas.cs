// Stand-in for the game's own maps (Content/Maps/*.bin, loaded into AreaData.Areas at start): a few small placeholder areas read from Content/Maps/**.yaml (and a mod's from its Maps/**.bin, in the same form), plus Content/Ranked (the room configs for them) as a content folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using YamlDotNet.Serialization;

namespace Celeste {
    public static partial class PlaceholderAreas {
        /// <summary>Registers every Content/Maps/&lt;SID&gt;.yaml, then every mod folder's Maps/&lt;SID&gt;.bin (in the same
        /// placeholder form), not registered yet (A side only), in SID order.</summary>
        public static void Register(string contentDirectory) {
            var folders = Mod.Everest.Content.Mods.Select(m => (Maps: Path.Combine(m.PathDirectory, "Maps"), Pattern: "*.bin"))
                .Where(f => Directory.Exists(f.Maps)).Prepend((Path.Combine(contentDirectory, "Maps"), "*.yaml")).ToList();
            foreach (var (maps, pattern) in folders)
            foreach (string file in Directory.GetFiles(maps, pattern, SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)) {
                string sid = Path.ChangeExtension(Path.GetRelativePath(maps, file), null).Replace('\\', '/');
                if (AreaData.Get(sid) != null) continue;
                Area area = new DeserializerBuilder().Build().Deserialize<Area>(File.ReadAllText(file));
                MapData map = new MapData(default);
                int id = 0;
                foreach (Room room in area.Rooms) map.Levels.Add(room.Level(ref id));
                AreaData.Register(new AreaData { SID = sid, Name = area.Name, LevelSet = sid.Contains('/') ? sid[..sid.LastIndexOf('/')] : "",
                    Mode = new[] { new ModeProperties { MapData = map, AudioState = new AudioState(area.Music, null) }, null, null } });
            }
            // The game ships no room configs: the placeholder ones are found like a mod's content.
            string configs = Path.Combine(contentDirectory, "Ranked");
            if (!Mod.Everest.Content.Mods.Any(m => m.PathDirectory == configs))
                Mod.Everest.Content.AddMod(new Mod.EverestModuleMetadata { Name = "Celeste", PathDirectory = configs });
        }

        private sealed class Area {
            public string Name { get; set; }
            public string Music { get; set; }
            public List<Room> Rooms { get; set; } = new List<Room>();
        }

        private sealed class Entity {
            public string Name { get; set; }
            public int X { get; set; }
            public int Y { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public Dictionary<string, object> Values { get; set; } = new Dictionary<string, object>();
        }

        /// <summary>A room: solid border and two-tile floor, cut open where listed ([from, to] tiles along a side).</summary>
        private sealed class Room {
            public string Name { get; set; }
            public int X { get; set; }
            public int Y { get; set; }
            public int Width { get; set; } = 40;
            public int Height { get; set; } = 23;
            public Dictionary<string, List<int[]>> Open { get; set; } = new Dictionary<string, List<int[]>>();
            public List<int[]> Spawns { get; set; } = new List<int[]>();
            public List<Entity> Entities { get; set; } = new List<Entity>();
            public List<Entity> Triggers { get; set; } = new List<Entity>();

            public LevelData Level(ref int id) {
                char[][] rows = Enumerable.Range(0, Height).Select(y => Enumerable.Range(0, Width)
                    .Select(x => x == 0 || x == Width - 1 || y == 0 || y >= Height - 2 ? '1' : '0').ToArray()).ToArray();
                foreach (var (side, ranges) in Open)
                    foreach (int[] r in ranges)
                        for (int i = r[0]; i <= r[1]; i++)
                            switch (side) {
                                case "Up": rows[0][i] = '0'; break;
                                case "Down": rows[Height - 1][i] = rows[Height - 2][i] = '0'; break;
                                case "Left": rows[i][0] = '0'; break;
                                default: rows[i][Width - 1] = '0'; break;
                            }
                LevelData level = new LevelData {
                    Name = Name,
                    Bounds = new Rectangle(X, Y, Width * 8, Height * 8),
                    Solids = string.Join("\n", rows.Select(r => new string(r))),
                    Spawns = Spawns.Select(s => new Vector2(X + s[0], Y + s[1])).ToList(),
                };
                foreach (Entity e in Entities.Concat(Triggers))
                    (Triggers.Contains(e) ? level.Triggers : level.Entities).Add(new EntityData { ID = ++id, Name = e.Name, Level = level, Position = new Vector2(e.X, e.Y), Width = e.Width, Height = e.Height, Values = e.Values });
                return level;
            }
        }
    }
}
