using System.Collections.Generic;

namespace Celeste.Mod.CelesteRanked.Replay.Recording;

public sealed class ReplayFile
{
    // Metadata
    public int Version = 1;
    public string PlayerId = "";
    public string RecordingId = "";
    public string ReplayName = "";
    public string MapSID = "";
    public string MapCode = "";
    public string Seed = "";
    public string GenLength = "";
    public string GenDifficulty = "";
    public string GenDashes = "";
    public string GenStrawberries = "";
    public List<ModDependency> RequiredMods = [];
    public string StartRoom = "";
    public bool StartedFromBeginning = true;
    public string Tier = "";
    public string SubTier = "";
    public long RecordedAtUnix;
    public byte MapMode;
    public int PoolVersion;
    public int ConfigVersion;
    public int CodeVersion;
    public string[] ExcludedMaps;
    public byte[] Blueprint;

    // Everyone who was in the room for this run
    public List<ReplayParticipant> Participants = [];

    // Every mod the recording's client had loaded during the attempt
    public List<ModDependency> Dependencies = [];

    // State tables
    public List<string> AnimationNames = [];
    public List<string> SfxNames = [];
    public List<RoomBlock> Rooms = [];
    public List<ReplayEvent> Events = [];
    public List<SfxEvent> Sfx = [];
    public List<TrailEvent> Trails = [];
    public List<MusicEvent> Music = [];
    public List<CoreModeEvent> CoreModes = [];
    public List<SessionStateEvent> SessionState = [];
    public List<DustEvent> Dust = [];
    public List<SpeedRingEvent> SpeedRings = [];
    public List<SlashFxEvent> SlashFx = [];
    // Expected in FrameIndex order
    public List<HairStyleEvent> HairStyles = [];

    // Sections that failed to record or validate
    public List<string> DegradedSections = [];
    public bool Completed;
    public float TotalTimeSeconds;

    /// <summary>
    /// Returns the hair style in force at a frame: the last change at or before it.
    /// </summary>
    public HairStyleEvent? HairStyleAt(uint frame)
    {
        // binary search -> latest entry with FrameIndex <= frame
        int lo = 0, hi = HairStyles.Count - 1, best = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (HairStyles[mid].FrameIndex <= frame)
            {
                best = mid;
                // Keep searching to the right so that, among entries sharing a FrameIndex, the
                // last one wins.
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }
        // An empty list or a frame before the first entry gives null. For FrameIndex values 0, 10
        // and 20, frame 15 gives the entry at 10.
        return best < 0 ? null : HairStyles[best];
    }

    // Shared lookup-or-insert for both name tables - parsing must use these rather than
    // re-deriving the sentinel or the 65535-entry cap
    public ushort GetAnimationIndex(string name) => GetIndex(AnimationNames, name);
    public ushort GetSfxIndex(string name) => GetIndex(SfxNames, name);

    private static ushort GetIndex(List<string> table, string name)
    {
        // A name already present reuses its index, so each name is stored once per table.
        int idx = table.IndexOf(name);
        if (idx >= 0) return (ushort)idx;
        // At most 65535 names are stored, so every index is 0..65534 and fits a ushort. Past that,
        // nothing is added.
        if (table.Count >= ushort.MaxValue)
        {
            Logger.Log(LogLevel.Error, "CelesteRanked", $"[Replay] Name table overflow (>{ushort.MaxValue} entries) - '{name}' recorded as index 0, replay will be corrupt");
            return 0;
        }
        table.Add(name);
        return (ushort)(table.Count - 1);
    }
}
