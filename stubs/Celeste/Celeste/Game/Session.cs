// Stand-in for the game's Celeste.Session (+ AudioState, AudioTrackState, PlayerInventory): the state of one play of a map.
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Celeste {
    public partial class Session {
        public enum CoreModes { None, Hot, Cold }

        public AreaKey Area;
        public string Level;
        public long Time;
        public bool StartedFromBeginning;
        public Vector2? RespawnPoint;
        public AudioState Audio = new AudioState();
        public PlayerInventory Inventory = PlayerInventory.Default;
        public HashSet<string> Flags = new HashSet<string>();
        public HashSet<EntityID> Keys = new HashSet<EntityID>();
        public HashSet<EntityID> DoNotLoad = new HashSet<EntityID>();
        public CoreModes CoreMode;
        public bool Cassette;
        public bool HeartGem;
        public int Deaths;
        public float DarkRoomAlpha = 0.75f;
        public float LightingAlphaAdd;
        public float BloomBaseAdd;

        public Session(AreaKey area, string checkpoint = null) {
            Area = area;
            StartedFromBeginning = checkpoint == null;
            Level = checkpoint ?? MapData?.Levels.Find(l => l.Spawns.Count > 0)?.Name ?? MapData?.Levels.Find(_ => true)?.Name;
            AudioState start = AreaData.Get(area)?.Mode[(int)area.Mode]?.AudioState;
            if (start != null) Audio = start.Clone();
        }

        public MapData MapData => AreaData.Get(Area)?.Mode[(int)Area.Mode]?.MapData;

        public LevelData LevelData => MapData?.Get(Level);

        public bool GetFlag(string flag) => Flags.Contains(flag);

        public void SetFlag(string flag, bool setTo = true) {
            if (setTo) Flags.Add(flag);
            else Flags.Remove(flag);
        }

        /// <summary>The spawn of the current room nearest to a point (the point itself when the room has none).</summary>
        public Vector2 GetSpawnPoint(Vector2 from) {
            List<Vector2> spawns = LevelData?.Spawns;
            if (spawns == null || spawns.Count == 0) return from;
            Vector2 best = spawns[0];
            foreach (Vector2 s in spawns)
                if (Vector2.DistanceSquared(s, from) < Vector2.DistanceSquared(best, from)) best = s;
            return best;
        }

        /// <summary>A fresh session of the same map, starting at intoLevel (or the first room).</summary>
        public Session Restart(string intoLevel = null) => new Session(Area, intoLevel) { StartedFromBeginning = intoLevel == null || StartedFromBeginning };
    }

    public partial class AudioTrackState {
        public string Event { get; set; }
        public int Progress;

        public AudioTrackState() { }
        public AudioTrackState(string ev) { Event = ev; }

        public AudioTrackState Clone() => new AudioTrackState(Event) { Progress = Progress };
    }

    public partial class AudioState {
        public AudioTrackState Music = new AudioTrackState();
        public AudioTrackState Ambience = new AudioTrackState();

        public AudioState() { }
        public AudioState(string music, string ambience) { Music.Event = music; Ambience.Event = ambience; }

        /// <summary>Plays the state's music and ambience.</summary>
        public void Apply(bool forceSixteenthNoteHack = false) {
            // The forceSixteenthNoteHack argument is ignored and only the two event names are set,
            // so Progress never reaches the music; the game's Apply also passes the tracks'
            // parameters to the playing music.
            global::Celeste.Audio.SetMusic(Music.Event);
            global::Celeste.Audio.SetAmbience(Ambience.Event);
        }

        public AudioState Clone() => new AudioState { Music = Music.Clone(), Ambience = Ambience.Clone() };
    }

    public partial struct PlayerInventory {
        public int Dashes;

        public static readonly PlayerInventory Default = new PlayerInventory { Dashes = 1 };
    }
}
