// Stand-in for the game's Celeste.AreaData / AreaKey / AreaMode / ModeProperties (with Everest's SID and Meta): the areas that exist, registered from code.
using System.Collections.Generic;
using System.Xml;
using Celeste.Mod.Meta;

namespace Celeste {
    public enum AreaMode { Normal, BSide, CSide }

    public partial struct AreaKey {
        public int ID;
        public AreaMode Mode;
        public AreaKey(int id, AreaMode mode = AreaMode.Normal) { ID = id; Mode = mode; }
        /// <summary>Everest: the SID of the area this key names (null when none is registered under ID).</summary>
        public string SID => ID >= 0 && ID < AreaData.Areas.Count ? AreaData.Areas[ID].SID : null;
        public static bool operator ==(AreaKey a, AreaKey b) => a.ID == b.ID && a.Mode == b.Mode;
        public static bool operator !=(AreaKey a, AreaKey b) => !(a == b);
        public override bool Equals(object obj) => obj is AreaKey k && k == this;
        public override int GetHashCode() => ID * 3 + (int)Mode;
        /// <summary>The game's form: the SID, then "H" for a B-side or "HH" for a C-side.</summary>
        public override string ToString() => SID + (Mode == AreaMode.BSide ? "H" : Mode == AreaMode.CSide ? "HH" : "");
    }

    /// <summary>One side of an area: its map and starting audio.</summary>
    public partial class ModeProperties {
        public MapData MapData;
        public AudioState AudioState = new AudioState();
    }

    public partial class AreaData {
        /// <summary>The areas that exist; an area's ID is its index. Register with AreaData.Register.</summary>
        public static List<AreaData> Areas = new List<AreaData>();

        public int ID;
        public string SID;
        public string Name;
        public string LevelSet = "";
        public ModeProperties[] Mode = new ModeProperties[3];
        public MapMeta Meta = new MapMeta();
        public string CassetteSong = "event:/music/cassette/01_forsaken_city";
        public float BloomBase;
        public string CompleteScreenName;
        public XmlElement CompleteScreenXml;

        /// <summary>Adds the area (ID = its index) and returns it.</summary>
        public static AreaData Register(AreaData area) {
            area.ID = Areas.Count;
            Areas.Add(area);
            for (int i = 0; i < area.Mode.Length; i++)
                if (area.Mode[i]?.MapData != null) area.Mode[i].MapData.Area = new AreaKey(area.ID, (AreaMode)i);
            return area;
        }

        public static AreaData Get(AreaKey area) => Get(area.ID);
        public static AreaData Get(Session session) => session == null ? null : Get(session.Area);
        public static AreaData Get(int id) => id >= 0 && id < Areas.Count ? Areas[id] : null;
        /// <summary>Everest: by SID (null when none).</summary>
        public static AreaData Get(string sid) {
            if (sid == null) return null;
            foreach (AreaData a in Areas) if (a.SID == sid) return a;
            return null;
        }

        public bool HasMode(AreaMode mode) => (int)mode < Mode.Length && Mode[(int)mode]?.MapData != null;

        public AreaKey ToKey(AreaMode mode = AreaMode.Normal) => new AreaKey(ID, mode);

        public override string ToString() => SID;
    }
}

namespace Celeste.Mod.Meta {
    /// <summary>Everest's per-map metadata (meta.yaml): the parts the mod reads.</summary>
    public partial class MapMeta {
        public string Parent;
        public string ForegroundTiles;
        public string BackgroundTiles;
        public string AnimatedTiles;
        public string Sprites;
    }
}
