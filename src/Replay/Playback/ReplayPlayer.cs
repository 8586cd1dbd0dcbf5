/*
 * Plays a recorded run back inside a live level. StartPlayback loads the first room through the
 * normal loader, OnRoomLoad binds that room's recorded entities to live or substitute ones, and
 * OnFrameEnd moves a frame cursor forward zero, one or several times per game frame depending on
 * the speed. Each applied frame poses a puppet from the player frame, drives the bound entities
 * from the entity frames, and fires one-shot effects from per-list read positions that must match
 * the cursor, so every jump ends in RepositionEventPointers. Room changes go through QueueRoomCut,
 * which sets _bindPending, and nothing advances or seeks until Bind has run. Ghosts are other
 * recordings drawn alongside, and practice mode hands the room to a real player while the cursor
 * waits for a return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Celeste.Mod.CelesteRanked.LiveGhost;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Mods;
using Celeste.Mod.CelesteRanked.Navigation;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using Celeste.Mod.CelesteRanked.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste.Mod.CelesteRanked.Replay.Playback;

/// <summary>
/// Plays an imported replay inside the game's own scene graph. Each room is loaded normally
/// (<see cref="LevelLoader"/>), dynamic entities are fed the recorded stream, and a puppet stands in for the
/// player.
/// </summary>
public static class ReplayPlayer
{
    /// <summary>
    /// RoomRelative places a ghost by the frames elapsed since the watched run entered the current
    /// room; TimeAligned places it at the same absolute frame of its own file, shifted by the
    /// offsets.
    /// </summary>
    public enum GhostAlignMode { RoomRelative, TimeAligned }

    /// <summary>
    /// Index of the beat marker name in the file's sound name table, or -1 when the recording has
    /// none.
    /// </summary>
    private static int _cassetteMarkerSfx = -1;
    /// <summary>
    /// Index of the area's cassette song in the same table, or -1 when the area has no song or the
    /// recording never played it.
    /// </summary>
    private static int _cassetteSongSfx = -1;
    /// <summary>
    /// Frame and sixteenth-note value of each recorded beat marker, in the file's sound event
    /// order, which LastBeatAtOrBefore binary-searches.
    /// </summary>
    private static readonly List<(uint frame, int note)> _cassetteBeats = new();
    /// <summary>
    /// Start frame and exclusive stop frame of each recorded play of the cassette song.
    /// </summary>
    private static readonly List<(uint start, uint stop)> _cassetteSongSpans = new();
    /// <summary>
    /// Note last pushed to the song instance; -1 forces the next sync to push it again.
    /// </summary>
    private static int _cassetteNoteSet = -1;

    /// <summary>
    /// Rebuilds the beat and span caches only when the primary file reference changes, so the
    /// per-frame calls cost a reference check. StopPlayback clears _cassetteFile, so a file played
    /// again is rescanned. The song path comes from the level's area; with no level the song index
    /// stays -1 and only marker beats are collected.
    /// </summary>
    private static void EnsureCassetteCache(Level level)
    {
        if (_file == null || ReferenceEquals(_file, _cassetteFile)) return;
        _cassetteFile = _file;
        _cassetteBeats.Clear();
        _cassetteSongSpans.Clear();
        _cassetteMarkerSfx = _file.SfxNames.IndexOf(CassetteAudioRecorder.BeatMarker);
        _cassetteSongPath = level != null ? AreaData.Areas[level.Session.Area.ID].CassetteSong : null;
        _cassetteSongSfx = string.IsNullOrEmpty(_cassetteSongPath) ? -1 : _file.SfxNames.IndexOf(_cassetteSongPath);
        foreach (SfxEvent ev in _file.Sfx)
        {
            // The beat marker carries its note value in the event's X field.
            if (ev.SfxIndex == _cassetteMarkerSfx) _cassetteBeats.Add((ev.FrameIndex, (int)ev.X));
            else if (ev.SfxIndex == _cassetteSongSfx) _cassetteSongSpans.Add((ev.FrameIndex, ev.StopFrameIndex));
        }
    }

    /// <summary>
    /// Marker events are always silenced, since the song instance plays them instead; the recorded
    /// song event itself is only silenced while beats exist to drive that instance, otherwise it
    /// plays as recorded.
    /// </summary>
    private static bool IsCassetteDrivenSfx(ushort sfxIndex)
    {
        EnsureCassetteCache(Engine.Scene as Level);
        if (sfxIndex == _cassetteMarkerSfx) return true;
        return _cassetteBeats.Count > 0 && sfxIndex == _cassetteSongSfx;
    }

    /// <summary>
    /// Runs every game frame from OnFrameEndInner, whether playback advanced or is held. Example:
    /// cursor 500 inside a span starting at 480 whose first marker fired at 482 with note 3 gives a
    /// live instance with sixteenth_note 3. The instance only runs at 1x with nothing held;
    /// otherwise it is paused rather than stopped, so its position survives a pause.
    /// </summary>
    private static void SyncCassetteSong(Level level)
    {
        EnsureCassetteCache(level);
        if (_cassetteBeats.Count == 0 || string.IsNullOrEmpty(_cassetteSongPath))
        {
            StopCassetteSong();
            return;
        }
        // A cursor outside every recorded song span silences the song, which also covers a seek
        // past its stop frame.
        long span = SpanStartAt(_cursor);
        if (span < 0)
        {
            StopCassetteSong();
            return;
        }
        int i = LastBeatAtOrBefore(_cursor);
        // Only once the opening marker of this span has fired, so a jump into the middle of a block stays
        // silent until the next one starts.
        if (i < 0 || _cassetteBeats[i].frame < span) { StopCassetteSong(); return; }
        // The instance is created lazily; a failed create leaves it null and the next call tries
        // again.
        if (_cassetteSong == null)
        {
            _cassetteSong = Audio.CreateInstance(_cassetteSongPath);
            _cassetteNoteSet = -1;
            _cassetteStarted = false;
            if (_cassetteSong == null) return;
        }
        int note = _cassetteBeats[i].note;
        // The note parameter is only pushed when it changes, not on every frame.
        if (note != _cassetteNoteSet)
        {
            _cassetteSong.setParameterValue("sixteenth_note", note);
            _cassetteNoteSet = note;
        }
        bool run = !_paused && !_finished && _picker == null && !EscMenu.IsOpen && Speeds[_speedIdx] == 1f;
        if (run && !_cassetteStarted)
        {
            _cassetteSong.start();
            _cassetteStarted = true;
        }
        _cassetteSong.setPaused(!run);
    }

    /// <summary>
    /// File the cassette caches were built from, compared by reference.
    /// </summary>
    private static ReplayFile _cassetteFile;
    private static string _cassetteSongPath;
    // Created on first use and paused, rather than stopped, while playback is held.
    private static FMOD.Studio.EventInstance _cassetteSong;
    /// <summary>
    /// Whether start() has been called on the current instance; after that only setPaused toggles
    /// it.
    /// </summary>
    private static bool _cassetteStarted;

    /// <summary>
    /// The watched recording; null means no playback, and most entry points return early on it.
    /// </summary>
    private static ReplayFile _file;
    /// <summary>
    /// Absolute frame index into the recording; a block's local index is this minus the block's
    /// StartFrame.
    /// </summary>
    private static uint _cursor;
    /// <summary>
    /// Index into _file.Rooms of the block holding the cursor.
    /// </summary>
    private static int _blockIndex;
    /// <summary>
    /// Absolute frame the current room visit began at; it is kept across a cut between two blocks
    /// of the same room, so RoomRelative ghosts keep counting through it.
    /// </summary>
    private static uint _roomVisitStartFrame;
    private static string _lastBindSummary;
    /// <summary>
    /// Set by QueueRoomCut and read once by OnRoomLoad to decide whether the visit start frame is
    /// reset.
    /// </summary>
    private static bool _pendingSameRoomCut;
    /// <summary>
    /// True from a queued cut until Bind finishes; it blocks advancing, seeking, POV switches and
    /// the navigation keys.
    /// </summary>
    private static bool _bindPending;
    private static bool _paused;
    /// <summary>
    /// Keeps the cursor at its first frame until the level's opening wipe has finished.
    /// </summary>
    private static bool _holdForIntroWipe;
    private static bool _finished;
    /// <summary>
    /// Fractional frame credit carried between game frames at speeds below 1x.
    /// </summary>
    private static float _accum;
    /// <summary>
    /// Read positions into the file's time-ordered event lists; each points past every event at or
    /// before the cursor and is rebuilt by RepositionEventPointers after any jump.
    /// </summary>
    private static int _sfxIdx;
    private static int _trailIdx;
    private static int _musicIdx;
    private static int _coreModeIdx;
    private static int _sessionStateIdx;
    private static int _dustIdx;
    private static int _speedRingIdx;
    private static int _slashFxIdx;
    /// <summary>
    /// Most recently applied player frame, used as a fallback position and for the death hair
    /// colour.
    /// </summary>
    private static PlayerFrame _lastPf;
    private static PlayerPuppet _puppet;
    private static PlaybackHud _hud;
    private static HitboxOverlay _hitboxOverlay;
    /// <summary>
    /// A real Player kept inactive and invisible at the recorded position, so triggers, spike
    /// checks and anything looking for a Player find one.
    /// </summary>
    private static Player _parked;

    /// <summary>
    /// Binary search for the last beat at or before the frame, or -1; it relies on _cassetteBeats
    /// being in ascending frame order. Example: beats at 10, 20 and 30 with frame 25 narrow to
    /// index 1, which is returned.
    /// </summary>
    private static int LastBeatAtOrBefore(uint frame)
    {
        int lo = 0, hi = _cassetteBeats.Count - 1, found = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (_cassetteBeats[mid].frame <= frame) { found = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        return found;
    }

    /// <summary>The start frame of the span the given frame falls in, or -1 outside any span.</summary>
    private static long SpanStartAt(uint frame)
    {
        // Linear scan; the stop frame is exclusive, so frame 100 lies outside a span from 40 to
        // 100.
        foreach ((uint s, uint e) in _cassetteSongSpans)
        {
            if (s <= frame && frame < e) return s;
        }
        return -1;
    }

    /// <summary>
    /// Stops and drops the instance and resets the started and note state, so the next sync that
    /// needs the song creates and starts a fresh one.
    /// </summary>
    private static void StopCassetteSong()
    {
        if (_cassetteSong == null) return;
        Audio.Stop(_cassetteSong, false);
        _cassetteSong = null;
        _cassetteNoteSet = -1;
        _cassetteStarted = false;
    }

    /// <summary>
    /// Frames advanced per game frame; index 2 is 1x, the default StartPlayback restores.
    /// </summary>
    private static readonly float[] Speeds = [0.25f, 0.5f, 1f, 2f, 4f, 8f, 16f];
    private static int _speedIdx = 2;

    // One slot per recorded SFX that is still sounding, keyed by the event's position in the timeline rather
    // than by its path.
    private static readonly Dictionary<int, FMOD.Studio.EventInstance> _activeSfxByEventIndex = [];

    /// <summary>
    /// Links a recorded entity id to the live entity that plays it back, with the handlers and last
    /// applied state used on each frame.
    /// </summary>
    private sealed class Binding
    {
        public Entity Entity;
        public Sprite Sprite;
        public uint SpawnFrame;
        public string CurrentAnim = "";
        /// <summary>
        /// Starts with only the visible bit set, so a trigger's first frame is compared against an
        /// outside state and an inside first frame runs OnEnter.
        /// </summary>
        public byte LastFlags = 1;
        public EntityHandlers.Handler Handler;
        public Action<Entity, float> ExtraHandler;
        /// <summary>
        /// Self-driven entities keep running their own update; ApplyEntityFrame then gives them
        /// only visibility, hair, tint and the extra value.
        /// </summary>
        public bool SelfDriven;
        /// <summary>
        /// Frame each spike segment's trigger animation ran, keyed by segment. Null for anything that is not
        /// spike geometry.
        /// </summary>
        public Dictionary<byte, uint> SpikeTriggerFrames;
        /// <summary>
        /// Frame each segment started retracting, once the player was no longer on it. Null for anything that
        /// is not spike geometry.
        /// </summary>
        public Dictionary<byte, uint> SpikeReleaseFrames;
    }

    /// <summary>
    /// Bindings for the current room keyed by recorded entity id; cleared by Bind, StopPlayback and
    /// EnterPractice.
    /// </summary>
    private static readonly Dictionary<ushort, Binding> _bound = new();
    /// <summary>
    /// Manifest entries spawning after the block's first frame, consumed by ProcessPendingSpawns
    /// through _pendingSpawnIdx; its walk stops at the first entry still ahead, so they are
    /// expected in spawn-frame order.
    /// </summary>
    private static readonly List<EntityManifestEntry> _pendingSpawns = new();
    /// <summary>
    /// Absolute frame at which a closing screen wipe starts after a death, or -1.
    /// </summary>
    private static long _wipeOutAtFrame = -1;
    // Absolute frame to roll to once the room being cut to has bound, or -1.
    private static long _postBindSeekTarget = -1;
    /// <summary>
    /// Per-key hold counters for ChordRepeat.
    /// </summary>
    private static readonly Dictionary<string, int> _holdFrames = new();
    /// <summary>
    /// Resolved types by full name, including null for names that resolve to nothing, so each
    /// failed lookup runs only once.
    /// </summary>
    private static readonly Dictionary<string, Type> _typeCache = new();

    /// <summary>
    /// Types bound as dynamic even when ComputeDynamicIds sees no change in their frames.
    /// </summary>
    private static readonly HashSet<string> _alwaysDynamicTypes = new()
    {
        "Celeste.WindController", "Celeste.TempleGate", "Celeste.SwitchGate",
        "Celeste.CassetteBlock", "Celeste.TriggerSpikes", "Celeste.Spikes",
        "Celeste.CassetteBlockManager",
    };

    /// <summary>
    /// Types TrySpawnSubstitute refuses to create; BlacklistSubstituteType adds more at run time.
    /// </summary>
    private static readonly HashSet<string> UnsafeToReflectSpawn = new()
    {
        "Celeste.BounceBlock+BreakDebris", "Celeste.BounceBlock+RespawnDebris", "Celeste.TrailManager+Snapshot",
    };

    /// <summary>
    /// Entities of the room being left during a plain transition; Bind never pairs them, and they
    /// are removed once the transition settles.
    /// </summary>
    private static readonly HashSet<Entity> _oldRoomEntities = [];
    /// <summary>
    /// When false, recorded trigger edges are not replayed onto the parked player.
    /// </summary>
    public static bool ReplayTriggers = true;
    /// <summary>
    /// Trigger type names already logged as failing, so each type logs once per room.
    /// </summary>
    private static readonly HashSet<string> _triggerFailures = new();

    /// <summary>
    /// Triggers playback entered and has not yet left, for FlushInsideTriggers to leave.
    /// </summary>
    private static readonly HashSet<Trigger> _insideTriggers = new();

    /// <summary>
    /// Rebuilt on each applied frame from _bound, so DragStaticMovers can skip movers the recording
    /// already places.
    /// </summary>
    private static readonly HashSet<Entity> _boundEntitySet = new();

    /// <summary>
    /// A second recording drawn as a ghost, holding its display settings, lookups precomputed by
    /// BuildGhostStream, and where it stands relative to the current room.
    /// </summary>
    private sealed class GhostStream
    {
        public string Path = "";
        public string Label = "";
        public ReplayFile File;
        public bool Visible = true;
        public Color Tint;
        public GhostAlignMode Mode = GhostAlignMode.TimeAligned;
        public GhostLook Look;
        public int Opacity;
        public bool ShowLabel;
        /// <summary>
        /// Added to the frame used to place this ghost in both modes, so a positive value shows a
        /// later point of its run.
        /// </summary>
        public int OffsetFrames = 0;
        public bool HasDelta = false;
        /// <summary>
        /// Ghost's session time on entering the current room minus the watched run's, so a positive
        /// value means the ghost arrived later.
        /// </summary>
        public long DeltaMs = 0;
        /// <summary>
        /// First block of the ghost's file in the current room, or -1 when it never visited it.
        /// </summary>
        public int BlockIndex = -1;
        /// <summary>
        /// That block and the consecutive blocks after it with the same room name, walked in order
        /// by TryResolveVisitFrame.
        /// </summary>
        public readonly List<int> VisitBlocks = new();

        /// <summary>
        /// Trail and speed-ring events grouped by absolute frame, so drawing needs one lookup per
        /// frame.
        /// </summary>
        public Dictionary<uint, List<TrailEvent>> TrailsByFrame = new();
        public Dictionary<uint, List<SpeedRingEvent>> SpeedRingsByFrame = new();

        /// <summary>The death burst position, keyed by the absolute frame the dead body spawns.</summary>
        public Dictionary<uint, Vector2> DeathsByFrame = new();
        public PlayerPuppet Puppet;

        /// <summary>Sprite mode the ghost's puppet was last built with.</summary>
        public int PuppetPacked;
        public GhostLook PuppetLook;

        /// <summary>
        /// Absolute frame the ghost has reached, used by the overview timeline. Null while it is not known.
        /// </summary>
        public uint? ProgressFrame;
        /// <summary>
        /// Absolute frame of the ghost's file last drawn; it keeps its value while the ghost is out
        /// of the room.
        /// </summary>
        public uint CurrentAbsFrame;
    }
    private static readonly List<GhostStream> _ghosts = new();
    internal static readonly Color DefaultGhostTint = Color.Aqua;

    /// <summary>
    /// Named tints offered for ghosts, the first being the default.
    /// </summary>
    internal static readonly (string Name, Color Color)[] TintPalette =
    [
        ("Default", DefaultGhostTint),
        ("Red", new Color(255, 60, 60)),
        ("Blue", new Color(60, 160, 255)),
        ("Yellow", new Color(255, 210, 60)),
        ("Green", new Color(140, 255, 100)),
        ("Purple", new Color(220, 100, 255)),
        ("Orange", new Color(255, 150, 60)),
    ];

    /// <summary>
    /// Mode given to each ghost as it is built; the GlobalGhostMode setter also pushes it onto
    /// every loaded ghost.
    /// </summary>
    private static GhostAlignMode _globalGhostMode = GhostAlignMode.TimeAligned;

    /// <summary>
    /// Hair colour of the last player frame before a dead body spawned, used to colour the death
    /// burst.
    /// </summary>
    private static Color _deathHairColor = Color.White;

    /// <summary>
    /// Reflected members of a spike type, cached per type by SpikeFieldsFor.
    /// </summary>
    private sealed class SpikeFields
    {
        public FieldInfo Spikes;
        public FieldInfo Triggered;
        public FieldInfo Lerp;
        public FieldInfo TextureRotation;
        public MethodInfo PlayerCheck;
    }

    private static readonly Dictionary<Type, SpikeFields> _spikeFields = new();

    /// <summary>
    /// A tracked segment can release 0.4 seconds after its trigger, then moves 8 lerp units per
    /// second while its texture turns 1.2 per second.
    /// </summary>
    private const float SpikeDelaySeconds = 0.4f;
    private const float SpikeLerpPerSecond = 8f;
    private const float SpikeRotationPerSecond = 1.2f;

    public static bool InPractice => _practice;
    public static bool IsPlaying => _file != null;
    public static bool Paused => _paused;
    public static bool Finished => _finished;
    public static float Speed => Speeds[_speedIdx];
    public static uint CurrentSessionTimeMs => _lastPf.SessionTimeMs;
    public static PlayerFrame CurrentPlayerFrame => _lastPf;
    public static PlayerFrame PreviousPlayerFrame => _prevPf;
    public static ScreenFrame CurrenScreenFrame => _lastSf;
    internal static ReplayFile CurrentFile => _file;
    internal static string ActivePath => _activePath;
    public static uint CursorFrame => _cursor;
    public static uint LengthFrames => TotalFrames;
    internal static bool Seeking => _seeking;
    public static bool ShowInfoHud { get; private set; }

    /// <summary>Set by the opener when it had to drop something it could not place; shown once playback is up.</summary>
    public static string PendingWarning { get; set; }

    public static bool PickerOpen => _picker != null;
    public static bool HudEligible => IsPlaying && !InPractice && !HudVisibility.Hidden && !EscMenu.IsOpen && !GhostPanel.IsOpen && !PickerOpen;
    public static string PrimaryLabel => ActiveLabel;

    /// <summary>
    /// Empty when nothing plays or the block index is past the end of the room list.
    /// </summary>
    public static string PrimaryRoomName =>
        _file == null || _blockIndex >= _file.Rooms.Count ? "" : _file.Rooms[_blockIndex].RoomName;

    /// <summary>
    /// Distinct rooms reached so far against the map's room count, from ProgressAt and
    /// MapRoomTotal.
    /// </summary>
    public static (int done, int total) PrimaryRoomProgress
    {
        get
        {
            if (_file == null) return (0, 0);
            return (ProgressAt(_file, _cursor).distinctRooms, MapRoomTotal(_file));
        }
    }

    public static int PrimaryDeathsSoFar => _file == null ? 0 : ProgressAt(_file, _cursor).deaths;

    public static (string label, int done, int total, int deaths)? SingleVisibleGhostInfo
    {
        get
        {
            List<GhostStream> vis = _ghosts.Where(g => g.Visible).ToList();
            if (vis.Count != 1) return null;
            GhostStream g = vis[0];
            // Gated on the same value the bars are drawn from, so the count and the bar can't disagree
            // about whether the ghost's position is known yet.
            if (g.ProgressFrame is not { } f) return null;
            (int done, int deaths) = ProgressAt(g.File, f);
            return (g.Label, done, MapRoomTotal(g.File), deaths);
        }
    }

    /// <summary>
    /// The last block's start plus its length, so the blocks are expected in ascending start order.
    /// A last block at 5000 with 300 frames gives 5300, making 5299 the last valid cursor.
    /// </summary>
    private static uint TotalFrames =>
        _file == null || _file.Rooms.Count == 0 ? 0 : _file.Rooms[^1].StartFrame + (uint)_file.Rooms[^1].PlayerFrames.Count;

    /// <summary>
    /// Checks that the map is installed and that some block has player frames, resets every cursor
    /// and event field, then starts a session and hands the game to LevelLoader. Nothing is bound
    /// here; OnRoomLoad runs Bind once the level begins. Missing mods are only logged, and playback
    /// goes ahead without them.
    /// </summary>
    public static void StartPlayback(ReplayFile file, string sourcePath = null)
    {
        AreaData area = AreaData.Get(file.MapSID);
        if (area == null)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Player] Map not installed: {file.MapSID}. Cannot play replay");
            return;
        }
        // Leading blocks without player frames are skipped; the first non-empty block is where
        // playback starts.
        int start = file.Rooms.FindIndex(r => r.PlayerFrames.Count > 0);
        if (start < 0)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", "[Player] Replay is empty");
            return;
        }
        List<string> missing = file.Dependencies.Where(d => !InstalledMods.IsLoaded(d.Name)).Select(d => d.Name).ToList();
        if (missing.Count > 0)
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Player] Missing mods from recording: {string.Join(", ", missing)}");

        _file = file;
        _activePath = sourcePath;
        _cursor = 0;
        _blockIndex = start;
        _roomVisitStartFrame = 0;
        _pendingSameRoomCut = false;
        _activeOffsetFrames = 0;
        _bindPending = true;
        // Both the bind and the intro hold start set, so no frame advances until the room has
        // bound and the opening wipe is gone.
        _holdForIntroWipe = true;
        _paused = false;
        _postBindSeekTarget = -1;
        _seeking = false;
        _finished = false;
        _speedIdx = 2;
        _accum = 0;
        _sfxIdx = _trailIdx = _musicIdx = _coreModeIdx = _sessionStateIdx = _dustIdx = _speedRingIdx = _slashFxIdx = 0;
        _wipeOutAtFrame = -1;
        _lastPf = file.Rooms[start].PlayerFrames[0];
        _hud = null;
        _tickFailures = 0;

        OverworldNavigation.EnsureDebugSave();
        SaveData.Instance.AfterInitialize();
        Session session = new(new AreaKey(area.ID, (AreaMode)file.MapMode));
        string firstRoom = file.Rooms[start].RoomName;
        // The session's room is only set when the map has it; otherwise the map's own start room
        // loads.
        if (session.MapData?.Get(firstRoom) != null) session.Level = firstRoom;
        SaveData.Instance.StartSession(session);
        Engine.Scene = new LevelLoader(session);
    }

    public static void ResumeFromMenu() => _paused = false;

    /// <summary>Closes a review for good, and hands the player back to the screen it came from.</summary>
    public static void ExitReplay()
    {
        // The recording id is read before StopPlayback clears the file. An id of the form lobby:X
        // returns to that lobby, any other non-empty id is treated as a match id, and a missing id
        // or an empty lobby part falls back to the overworld. Example: "lobby:abc" splits into
        // "lobby" and "abc" and returns to lobby abc.
        string ctx = _file?.RecordingId;
        StopPlayback();
        ReplayManager.CancelWatchFlow();
        if (string.IsNullOrEmpty(ctx))
        {
            OverworldNavigation.ReturnToRankedOverworld();
        }
        else if (ctx.StartsWith("lobby:"))
        {
            string[] parts = ctx.Split(':');
            if (parts.Length >= 2 && parts[1].Length > 0) OverworldNavigation.ReturnToLobbyDetail(parts[1]);
            else OverworldNavigation.ReturnToRankedOverworld();
        }
        else
        {
            OverworldNavigation.ReturnToMatchDetail(ctx);
        }
    }

    /// <summary>
    /// Teardown order matters: modals close first, sound stops, and FlushInsideTriggers runs while
    /// _parked still exists, so each entered trigger gets its OnLeave before the file, bindings and
    /// puppets are dropped. A second call does nothing, as _file is already null.
    /// </summary>
    public static void StopPlayback()
    {
        if (_file == null) return;
        EscMenu.ForceClose();
        GhostPanel.ForceClose();
        GhostPanel.OnPlaybackStopped();
        StopAllSfx();
        StopCassetteSong();
        _cassetteFile = null;
        Audio.SetMusic(null, false, true);
        Audio.SetAmbience(null, true);
        Audio.PauseGameplaySfx = false;
        ScreenState.Reset(Engine.Scene as Level);
        _skipWipe = null;
        FlushInsideTriggers();
        _file = null;
        _postBindSeekTarget = -1;
        _seeking = false;
        _activePath = null;
        _bound.Clear();
        _parked = null;
        _puppet = null;
        _hud = null;
        _hitboxOverlay = null;
        _picker = null;
        _practice = false;
        _practicePending = false;
        _holdFrames.Clear();
        _lastBindSummary = null;
        _oldRoomEntities.Clear();
        _oldRoomCameraPrevSet = false;
        ClearGhosts();
        Logger.Log(LogLevel.Info, "CelesteRanked", "[Player] Playback stopped");
    }

    /// <summary>Called from <c>Level.Begin</c> by the loader hook.</summary>
    public static void OnRoomLoad(Level level)
    {
        // In practice only the HUD entities are restored, so the real player keeps the scene. A
        // loaded room that differs from the block is logged, but binding still uses the block. A
        // same-room cut keeps the earlier visit start, so RoomRelative ghosts are not reset by it.
        if (_file == null) return;
        if (_practice) { EnsureHudEntities(level); return; }

        RoomBlock block = _file.Rooms[_blockIndex];
        if (level.Session?.Level != block.RoomName)
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Player] Room mismatch: level={level.Session?.Level} expected={block.RoomName}");
        if (!_pendingSameRoomCut) _roomVisitStartFrame = block.StartFrame;
        _pendingSameRoomCut = false;
        ResolveGhostRooms(block.RoomName);
        Bind(level, block);
    }

    /// <summary>
    /// Recreates the HUD and hitbox overlay whenever one is missing or belongs to an earlier scene.
    /// </summary>
    private static void EnsureHudEntities(Level level)
    {
        if (_hud == null || _hud.Scene != level) { _hud = new PlaybackHud(); level.Add(_hud); }
        if (_hitboxOverlay == null || _hitboxOverlay.Scene != level) { _hitboxOverlay = new HitboxOverlay(); level.Add(_hitboxOverlay); }
    }

    /// <summary>
    /// Builds this room's dynamic entities from the manifest. Everything static in the loaded map stays in
    /// the scene untouched.
    /// </summary>
    private static void Bind(Level level, RoomBlock block)
    {
        // Triggers entered in the previous room get OnLeave first. Bind then pairs each entry
        // present at the block's first frame with the nearest live entity of its type, keeps only
        // dynamic entries bound, spawns substitutes for unmatched dynamic ones, hides every
        // recordable live entity left unpaired, rebuilds the puppet and applies the first frame;
        // with a pending seek it rolls on to the target.
        FlushInsideTriggers();
        EntityHandlers.Reset();

        _bound.Clear();

        // Ghost puppets are retired here, and ApplyGhosts rebuilds them for this room.
        foreach (GhostStream ghost in _ghosts) { PlayerPuppet.Retire(ghost.Puppet); ghost.Puppet = null; }

        PlayerFrame first = block.PlayerFrames[0];
        Player existing = level.Tracker.GetEntity<Player>();
        // Any Player the level made for itself is removed, leaving only the parked player.
        if (existing != null && existing != _parked) existing.RemoveSelf();
        if (_parked == null || _parked.Scene != level)
        {
            _parked = MakeParkedPlayer(new Vector2(first.X, first.Y));
            level.Add(_parked);
        }
        _parked.Position = new Vector2(first.X, first.Y);
        // The parked player is not collidable, so nothing reacts to it; PlayerOnSpike turns
        // collision on only for its own check.
        _parked.Collidable = false;

        List<Entity> live = new();
        foreach (Entity e in level.Entities)
        {
            // Entities left from the previous room during a transition are never candidates.
            if (_oldRoomEntities.Contains(e)) continue;
            if (EntityClassifier.ShouldRecord(e) || EntityClassifier.HideOnPlayback(e)) live.Add(e);
        }

        _pendingSpawns.Clear();
        _pendingSpawnIdx = 0;
        List<EntityManifestEntry> entries = new();
        foreach (EntityManifestEntry entry in block.Entities)
        {
            // Entries spawning later in the block wait for ProcessPendingSpawns; only those
            // present at the first frame are paired now.
            if (entry.SpawnFrame != block.StartFrame) _pendingSpawns.Add(entry); else entries.Add(entry);
        }
        // Nearest live entity of the recorded type, by distance to the recorded spawn position.
        // A room can hold two things of the same type close together, and matching along a single
        // axis would take whichever instance the scene lists first.
        var candidates = new List<(float dist, int entry, Entity ent)>();
        for (int i = 0; i < entries.Count; i++)
        {
            Vector2 spot = new(entries[i].SpawnX, entries[i].SpawnY);
            foreach (Entity ent in live)
                if ((ent.GetType().FullName ?? ent.GetType().Name) == entries[i].TypeName)
                    candidates.Add((Vector2.DistanceSquared(spot, ent.Position), i, ent));
        }
        // Sorting all pairs by distance and taking them greedily gives each entry its closest free
        // entity. Example: entries at x 0 and 100 with live entities at x 10 and 90 give pairs at
        // squared distance 100 first, so 0 takes 10 and 100 takes 90, and the crossed pairs at
        // 8100 are skipped because both sides are taken.
        candidates.Sort((a, b) => a.dist.CompareTo(b.dist));

        Entity[] paired = new Entity[entries.Count];
        HashSet<Entity> taken = new();
        foreach ((float _, int entry, Entity ent) in candidates)
        {
            if (paired[entry] != null || taken.Contains(ent)) continue;
            paired[entry] = ent;
            taken.Add(ent);
        }

        HashSet<ushort> dynamicIds = ComputeDynamicIds(block);
        int matched = 0, spawned = 0, unmatched = 0, staticMatched = 0;
        Dictionary<string, int> unboundByType = new();

        for (int i = 0; i < entries.Count; i++)
        {
            EntityManifestEntry entry = entries[i];
            // Spike trigger frames are built first because having any makes the entry dynamic.
            Dictionary<byte, uint> spikeTriggerFrames = BuildSpikeTriggerFrames(block, entry.EntityId);
            bool dynamic = dynamicIds.Contains(entry.EntityId) || _alwaysDynamicTypes.Contains(entry.TypeName)
                || spikeTriggerFrames != null;

            Entity ent = paired[i];
            bool spawnedNow = false;
            if (ent != null)
            {
                // Removing the match from live keeps it from being hidden below, even when it
                // stays static and unbound.
                live.Remove(ent);
                matched++;
                if (!dynamic) { staticMatched++; continue; }
            }
            else
            {
                // A static entry without a live match is only counted; nothing is spawned for it.
                if (!dynamic) { unmatched++; Unbound(unboundByType, entry.TypeName); continue; }
                ent = TrySpawnSubstitute(level, entry);
                if (ent == null) { unmatched++; Unbound(unboundByType, entry.TypeName); continue; }
                spawned++;
                spawnedNow = true;
            }

            // Self-driven entities keep updating while all others are frozen and placed from
            // entity frames; bound entities are never collidable.
            bool selfDriven = EntityClassifier.IsSelfDriven(ent, spawnedNow);
            ent.Active = selfDriven;
            ent.Collidable = false;

            _bound[entry.EntityId] = new Binding
            {
                Entity = ent,
                Sprite = EntityClassifier.GetSprite(ent),
                SpawnFrame = entry.SpawnFrame,
                Handler = EntityHandlers.Get(ent.GetType()),
                ExtraHandler = EntityHandlers.GetExtra(ent.GetType()),
                SpikeTriggerFrames = spikeTriggerFrames,
                SpikeReleaseFrames = spikeTriggerFrames == null ? null : new(),
                SelfDriven = selfDriven,
            };
        }

        // Every recordable live entity nobody claimed is hidden, frozen and made non-collidable.
        foreach (Entity e in live) { e.Active = false; e.Visible = false; e.Collidable = false; }

        PlayerFrame spawn = block.PlayerFrames[0];
        // The puppet's sprite mode comes from the first screen frame, or mode 0 when the block has
        // none.
        int mode0 = block.ScreenFrames.Count > 0 ? SpriteModeAt(block, 0) : 0;
        _puppetSpriteMode = mode0;
        PlayerPuppet old = _puppet;
        _puppet = CreateActivePuppet(new Vector2(spawn.X, spawn.Y), mode0);
        // Pose carries over when the new spawn is within 32 pixels of the old puppet; otherwise
        // the hair is snapped so it does not stream from the old spot.
        if (old != null && Vector2.DistanceSquared(old.Position, _puppet.Position) < 32f * 32f) _puppet.CopyPoseFrom(old);
        else _puppet.SnapHair();
        PlayerPuppet.Retire(old);
        level.Add(_puppet);

        EnsureHudEntities(level);

        // The cassette block manager is dropped when the level has no cassette blocks.
        if (!level.HasCassetteBlocks)
            level.Tracker.GetEntity<CassetteBlockManager>()?.RemoveSelf();

        // Pausing is locked and the game timer stopped and hidden, since playback has its own
        // pause and time display.
        level.PauseLock = true;
        level.TimerStopped = true;
        level.TimerHidden = true;
        level.Camera.Position = new Vector2(spawn.CameraX, spawn.CameraY);

        // A keyframe exactly on the block start sets the entities' initial state before the first
        // frame is applied.
        if (block.Keyframes.Count > 0 && block.Keyframes[0].FrameIndex == block.StartFrame)
            foreach (EntityFrame e0 in block.Keyframes[0].Entities) ApplyEntityFrame(e0);

        // animate false places sprites for the first frame without stepping their animations.
        ApplyDataFrame(level, block, 0, animate: false);

        // Without a pending seek, the events of the room's first frame fire now rather than being skipped.
        if (_postBindSeekTarget < 0) FireFrameEvents(level);

        _bindPending = false;

        // A seek that crossed into this room finishes here, once the room has bound.
        if (_postBindSeekTarget >= 0)
        {
            uint target = (uint)_postBindSeekTarget;
            _postBindSeekTarget = -1;
            // RollFromKeyframe moves on to a target inside the block; a target on the start frame
            // is already shown. The event pointers then jump to the new cursor.
            if (target > block.StartFrame) RollFromKeyframe(level, block, target);
            RepositionEventPointers();
        }

        // Logged only when it differs from the previous bind.
        string bindSummary = $"[Player] Bound room {block.RoomName}: matched={matched} (staticLive={staticMatched}) spawned={spawned} unmatchedRecorded={unmatched} hiddenLive={live.Count} pendingSpawns={_pendingSpawns.Count} | neverBound: " +
                    (unboundByType.Count == 0 ? "none" : string.Join(", ", unboundByType.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} x{kv.Value}")));
        if (bindSummary != _lastBindSummary) { _lastBindSummary = bindSummary; Logger.Log(LogLevel.Debug, "CelesteRanked", bindSummary); }

    }

    /// <summary>
    /// Counts one unbound entry of the type for the bind summary.
    /// </summary>
    private static void Unbound(Dictionary<string, int> counts, string typeName)
        => counts[typeName] = counts.TryGetValue(typeName, out var n) ? n + 1 : 1;

    /// <summary>
    /// Returns null when the entity has no spike triggers in the block, which is how Bind tells
    /// spike geometry apart; a segment triggered more than once keeps the frame of its last listed
    /// event.
    /// </summary>
    private static Dictionary<byte, uint> BuildSpikeTriggerFrames(RoomBlock block, ushort entityId)
    {
        Dictionary<byte, uint> frames = null;
        foreach (SpikeTriggerEvent ev in block.SpikeTriggers)
        {
            if (ev.EntityId != entityId) continue;
            (frames ??= new())[ev.SegmentIndex] = ev.FrameIndex;
        }
        return frames;
    }

    /// <summary>
    /// Consumes trail events up to the cursor but only draws those exactly on it, so events behind
    /// the cursor pass silently. A trail within 48 pixels of the puppet copies the puppet's sprite
    /// and hair; otherwise the nearest bound sprite within 48 pixels is used, and a trail with no
    /// sprite near it is dropped.
    /// </summary>
    private static void FireTrails()
    {
        if (_file == null) return;
        var trails = _file.Trails;
        while (_trailIdx < trails.Count && trails[_trailIdx].FrameIndex <= _cursor)
        {
            TrailEvent t = trails[_trailIdx++];
            if (t.FrameIndex != _cursor) continue;
            Vector2 at = new(t.X, t.Y);
            Image sprite = null;
            PlayerHair hair = null;
            if (_puppet != null && Vector2.DistanceSquared(at, _puppet.Position) < 48f * 48f)
            {
                sprite = _puppet.Sprite; hair = _puppet.Hair;
            }
            else
            {
                float best = 48f * 48f;
                foreach (Binding b in _bound.Values)
                {
                    if (b.Sprite == null || b.Entity.Scene == null) continue;
                    float d = Vector2.DistanceSquared(at, b.Entity.Position);
                    if (d < best) { best = d; sprite = b.Sprite; }
                }
            }
            if (sprite != null)
                TrailManager.Add(at, sprite, hair, new Vector2(t.ScaleX, t.ScaleY),
                    new Color(t.R, t.G, t.B), t.Depth, t.Duration, false, false);
        }
    }

    /// <summary>
    /// Empties each player's inside-trigger set without running <see cref="Trigger.OnLeave"/>, ahead of an
    /// unload.
    /// </summary>
    private static void ForgetPlayerTriggers(Level level)
    {
        foreach (Entity e in level.Tracker.GetEntities<Player>())
            ((Player)e).triggersInside.Clear();
    }

    /// <summary>
    /// Made inactive and invisible so it never updates or draws; Bind turns its collision off.
    /// </summary>
    private static Player MakeParkedPlayer(Vector2 pos)
    {
        return new(pos, PlayerSpriteMode.Madeline) { Active = false, Visible = false, Collidable = true };
    }

    /// <summary>The crystal heart pickup sounds, which trigger the collect burst on the nearest heart.</summary>
    private static bool IsHeartCollectSfx(string path) =>
        (path.StartsWith("event:/game/general/crystalheart_", StringComparison.Ordinal) &&
            path.EndsWith("_get", StringComparison.Ordinal)) ||
        path == "event:/new_content/game/10_farewell/fakeheart_get";

    /// <summary>
    /// Plays a heart pickup on the heart nearest the puppet, or the last recorded position without
    /// a puppet: the heart is hidden, ten absorb orbs head for the puppet, and the screen shakes
    /// and flashes. A room without hearts does nothing.
    /// </summary>
    private static void HeartCollectBurst(Level level)
    {
        Vector2 from = _puppet?.Position ?? new Vector2(_lastPf.X, _lastPf.Y);
        HeartGem nearest = null;
        float best = float.MaxValue;
        foreach (HeartGem e in level.Entities.FindAll<HeartGem>())
        {
            float d = Vector2.DistanceSquared(e.Position, from);
            if (d < best) { best = d; nearest = e; }
        }
        if (nearest == null) return;
        nearest.Visible = false;
        for (int i = 0; i < 10; i++)
            level.Add(new AbsorbOrb(nearest.Position, _puppet));
        level.Shake(0.3f);
        level.Flash(Color.White, false);
    }

    /// <summary>
    /// Dust bursts fire on the cursor frame only; a non-zero Fg uses the foreground burst with a
    /// range of 4.
    /// </summary>
    private static void FireDust()
    {
        if (_file == null) return;
        var dust = _file.Dust;
        while (_dustIdx < dust.Count && dust[_dustIdx].FrameIndex <= _cursor)
        {
            DustEvent d = dust[_dustIdx++];
            if (d.FrameIndex != _cursor) continue;
            Vector2 at = new(d.X, d.Y);
            if (d.Fg != 0) Dust.BurstFG(at, d.Direction, d.Count, 4f);
            else Dust.Burst(at, d.Direction, d.Count);
        }
    }

    /// <summary>
    /// Rings are taken from the engine pool and set up with the recorded position, angle and
    /// colour.
    /// </summary>
    private static void FireSpeedRings(Level level)
    {
        if (_file == null) return;
        var rings = _file.SpeedRings;
        while (_speedRingIdx < rings.Count && rings[_speedRingIdx].FrameIndex <= _cursor)
        {
            SpeedRingEvent s = rings[_speedRingIdx++];
            if (s.FrameIndex != _cursor) continue;
            level.Add(Engine.Pooler.Create<SpeedRing>().Init(new Vector2(s.X, s.Y), s.Angle, new Color(s.R, s.G, s.B)));
        }
    }

    /// <summary>
    /// Slash effects follow the same rule as the other one-shot lists: consume up to the cursor,
    /// fire only on it.
    /// </summary>
    private static void FireSlashFx()
    {
        if (_file == null) return;
        var fx = _file.SlashFx;
        while (_slashFxIdx < fx.Count && fx[_slashFxIdx].FrameIndex <= _cursor)
        {
            SlashFxEvent s = fx[_slashFxIdx++];
            if (s.FrameIndex == _cursor) SlashFx.Burst(new Vector2(s.X, s.Y), s.Direction);
        }
    }

    /// <summary>
    /// Loads the given block's room. A same-room cut or a pending seek unloads the level first; a plain
    /// transition keeps the old room's entities around until the camera settles.
    /// </summary>
    private static void CutRoom(Level level, RoomBlock block, bool sameRoom)
    {
        // Returns early when playback stopped or the scene changed before a deferred cut ran. A
        // transition still settling from an earlier cut is finished first, so its entities never
        // mix with this one. The room, respawn point, core mode and recorded keys, flags and
        // do-not-load ids are set before LoadLevel, so the room loads with the recorded state.
        if (_file == null || !ReferenceEquals(Engine.Scene, level)) return;
        PlayerFrame start = block.PlayerFrames[0];
        Session.CoreModes mode = (Session.CoreModes)block.CoreMode;

        if (_oldRoomEntities.Count > 0) FinishOldRoomTransition(level);

        // A pending seek target means the room is wiped rather than held for a transition fade.
        bool forwardInSameRoom = sameRoom || _postBindSeekTarget >= 0;
        // Unloading discards every room entity, so a fresh parked player is added for the next
        // Bind.
        if (forwardInSameRoom)
        {
            ForgetPlayerTriggers(level);
            level.UnloadLevel();
            _parked = MakeParkedPlayer(new Vector2(start.X, start.Y));
            level.Add(_parked);
        }
        else
        {
            // On a plain transition the old room's entities stay for the camera pan; puppets, the
            // parked player, a booster holding the player, and persistent or global entities are
            // not collected.
            foreach (Entity e in level.Entities)
            {
                if (e is PlayerPuppet || ReferenceEquals(e, _parked)) continue;
                if (IsCarryingBooster(e)) continue;
                if (e.TagCheck((int)Tags.Persistent) || e.TagCheck((int)Tags.Global)) continue;
                _oldRoomEntities.Add(e);
            }
            _oldRoomCameraPrevSet = false;
            _oldRoomStableFrames = 0;
            _oldRoomElapsedFrames = 0;
        }

        level.Session.Level = block.RoomName;
        level.Session.RespawnPoint = level.Session.GetSpawnPoint(new Vector2(start.X, start.Y));
        level.Session.CoreMode = mode;
        level.CoreMode = mode;
        RestoreSessionState(level, block);

        if (forwardInSameRoom)
        {
            int local = _postBindSeekTarget >= 0
                ? (int)(_postBindSeekTarget - block.StartFrame)
                : 0;
            // The camera is set to the seek target's frame, clamped into the block, before
            // loading, so the room loads around where playback resumes; without a seek that is the
            // block's first frame.
            PlayerFrame cam = block.PlayerFrames[Math.Clamp(local, 0, block.PlayerFrames.Count - 1)];
            level.Camera.Position = new Vector2(cam.CameraX, cam.CameraY);
        }

        level.LoadLevel(Player.IntroTypes.Transition);
        // Lighting and bloom are set at once rather than easing in from the previous room.
        ApplyRoomLighting(level);

        if (forwardInSameRoom)
        {
            // Backdrop visibility is refreshed by hand on the unload path, so parallax layers
            // match the new room straight away.
            foreach (Backdrop b in level.Background.Backdrops) b.Visible = b.IsVisible(level);
            foreach (Backdrop b in level.Foreground.Backdrops) b.Visible = b.IsVisible(level);
            // A seek lands directly on its target, without a wipe.
            if (_postBindSeekTarget < 0) level.DoScreenWipe(true);
        }
    }

    /// <summary>Queues a room cut for the end of the frame, or runs it right away when asked to.</summary>
    private static void QueueRoomCut(Level level, RoomBlock block, bool sameRoom, bool now = false)
    {
        // Running at once is only used from OnFrameEnd, where callers pass _inFrameEnd; elsewhere
        // the cut waits for the level's end-of-frame callback. Either way _bindPending stays set
        // until Bind runs.
        _bindPending = true;
        _pendingSameRoomCut = sameRoom;
        if (now) { CutRoom(level, block, sameRoom); return; }
        level.OnEndOfFrame += () => CutRoom(level, block, sameRoom);
    }

    /// <summary>
    /// Position in _pendingSpawns; RollFromKeyframe resets it to replay spawns, and ids already
    /// bound are skipped.
    /// </summary>
    private static int _pendingSpawnIdx;
    /// <summary>
    /// Frames before the next block at which a post-death wipe starts; JumpToDeath also uses it for
    /// its backward window.
    /// </summary>
    private const uint WipeOutFrames = 30;

    /// <summary>
    /// True while a seek replays frames; trigger edges, death bursts and ghost death effects are
    /// suppressed meanwhile.
    /// </summary>
    private static bool _seeking;
    /// <summary>
    /// The open room picker menu, or null; while set, playback is held.
    /// </summary>
    private static TextMenu _picker;

    private static bool _practice;

    /// <summary>Waiting to enter practice once the current room transition finishes.</summary>
    private static bool _practicePending;

    private static PlayerFrame _prevPf;
    private static ScreenFrame _lastSf;

    /// <summary>How long the level keeps running after the last frame before it is frozen.</summary>
    private const float FinishTailSeconds = 1.5f;
    /// <summary>
    /// Seconds left before a finished replay freezes the level.
    /// </summary>
    private static float _finishTail;

    /// <summary>
    /// Flagged frames a skip fade takes to reach full cover.
    /// </summary>
    private const int SkipFadeFrames = 15;
    private static FadeWipe _skipWipe;

    /// <summary>
    /// Plays a fade across the stretch of frames the recording flagged for one, instead of a bare cut.
    /// </summary>
    private static void ApplySkipFade(Level level, RoomBlock block, int local)
    {
        // Frames past the screen-frame list count as unflagged.
        byte f = local < block.ScreenFrames.Count ? block.ScreenFrames[local].FxFlags : (byte)0;
        // Bit 16 wins when both are set, and bit 32 makes the fade a wipe-in; no bit clears any
        // fade in progress.
        byte bit = (f & 16) != 0 ? (byte)16
                 : (f & 32) != 0 ? (byte)32 : (byte)0;
        if (bit == 0) { ClearSkipFade(level); return; }

        // Progress comes from how many flagged frames precede this one. Example: on the third
        // consecutive flagged frame held is 2, so Percent is 3/15 = 0.2, and from the fifteenth on
        // it stays 1.
        int held = 0;
        while (local - held - 1 >= 0 && (block.ScreenFrames[local - held - 1].FxFlags & bit) != 0) held++;

        bool wipeIn = bit == 32;
        // A new wipe is built when none exists, the level has moved on to another wipe, or the
        // direction changed.
        if (_skipWipe == null || !ReferenceEquals(level.Wipe, _skipWipe) || _skipWipe.WipeIn != wipeIn)
        {
            ClearSkipFade(level);
            _skipWipe = new FadeWipe(level, wipeIn) { Duration = 0.25f };
        }
        _skipWipe.Percent = Math.Min(1f, (held + 1) / (float)SkipFadeFrames);
    }

    /// <summary>
    /// Cancels the wipe only while it is still the level's current one, leaving any other wipe
    /// alone.
    /// </summary>
    private static void ClearSkipFade(Level level)
    {
        if (_skipWipe != null && ReferenceEquals(level.Wipe, _skipWipe)) _skipWipe.Cancel();
        _skipWipe = null;
    }

    /// <summary>
    /// A booster showing its inside or spin animation holds the player, so CutRoom leaves it out of
    /// the old room's entities.
    /// </summary>
    private static bool IsCarryingBooster(Entity e) =>
        e is Booster && EntityClassifier.GetSprite(e)?.CurrentAnimationID is "inside" or "spin";

    /// <summary>
    /// Replaces the session's keys, do-not-load ids and flags with the block's recorded sets rather
    /// than merging them.
    /// </summary>
    private static void RestoreSessionState(Level level, RoomBlock block)
    {
        level.Session.Keys = ToEntityIds(block.Keys);
        level.Session.DoNotLoad = ToEntityIds(block.DoNotLoad);
        level.Session.Flags = new HashSet<string>(block.Flags);
    }

    /// <summary>
    /// Each string is split at its last colon into level name and id, so "a:b:3" gives ("a:b", 3);
    /// a string with no colon after its first character or a non-numeric id is skipped.
    /// </summary>
    private static HashSet<EntityID> ToEntityIds(List<string> raw)
    {
        HashSet<EntityID> ids = new();
        foreach (string s in raw)
        {
            int colon = s.LastIndexOf(':');
            if (colon > 0 && int.TryParse(s[(colon + 1)..], out int i)) ids.Add(new EntityID(s[..colon], i));
        }
        return ids;
    }

    /// <summary>
    /// Dark rooms use the session's dark alpha, others the level's base alpha plus the session's
    /// addition; bloom is the area base plus the session's addition.
    /// </summary>
    private static void ApplyRoomLighting(Level level)
    {
        level.Lighting.Alpha = level.DarkRoom ? level.Session.DarkRoomAlpha : level.BaseLightingAlpha + level.Session.LightingAlphaAdd;
        level.Bloom.Base = AreaData.Get(level.Session).BloomBase + level.Session.BloomBaseAdd;
    }

    // The old room's entities stay in the scene during a transition. Once the camera stops moving
    // into the new view, or OldRoomMaxFrames elapses, they're removed.
    private static Vector2 _oldRoomCameraPrev;
    private static bool _oldRoomCameraPrevSet;
    private static int _oldRoomStableFrames;
    private static int _oldRoomElapsedFrames;
    private const int OldRoomStableFramesNeeded = 2;
    private const int OldRoomMinFrames = 24;
    private const int OldRoomMaxFrames = 90;

    /// <summary>
    /// Runs once per applied frame. Old entities go once the camera has moved less than 0.1 pixels
    /// for two frames in a row and at least 24 frames have passed, or after 90 frames regardless.
    /// Example: a pan that settles at frame 10 still waits until frame 24.
    /// </summary>
    private static void UpdateOldRoomTransition(Level level)
    {
        if (_oldRoomEntities.Count == 0) return;
        _oldRoomElapsedFrames++;
        Vector2 cam = level.Camera.Position;
        if (_oldRoomCameraPrevSet && Vector2.DistanceSquared(cam, _oldRoomCameraPrev) < 0.01f)
            _oldRoomStableFrames++;
        else
            _oldRoomStableFrames = 0;
        _oldRoomCameraPrev = cam;
        _oldRoomCameraPrevSet = true;
        if ((_oldRoomStableFrames >= OldRoomStableFramesNeeded && _oldRoomElapsedFrames >= OldRoomMinFrames)
            || _oldRoomElapsedFrames >= OldRoomMaxFrames)
            FinishOldRoomTransition(level);
    }

    /// <summary>
    /// Removes only entities still in this level, then resets the set and counters for the next
    /// transition.
    /// </summary>
    private static void FinishOldRoomTransition(Level level)
    {
        foreach (Entity e in _oldRoomEntities) if (e.Scene == level) e.RemoveSelf();
        _oldRoomEntities.Clear();
        _oldRoomCameraPrevSet = false;
        _oldRoomStableFrames = 0;
        _oldRoomElapsedFrames = 0;
    }

    /// <summary>Called at the end of each level frame by the loader hook.</summary>
    public static void OnFrameEnd(Level level, Player player)
    {
        // _inFrameEnd lets cuts queued during this tick run at once. The failure counter is only
        // reset by StartPlayback, so failures add up over the whole playback.
        if (_file == null) return;
        try { _inFrameEnd = true; OnFrameEndInner(level); }
        catch (Exception ex)
        {
            // A failing tick is skipped rather than allowed to take the game down; a long run of them
            // ends playback.
            _tickFailures++;
            if (_tickFailures <= MaxLoggedTickFailures)
                Logger.Log(LogLevel.Error, "CelesteRanked", $"[Player] Playback tick failed ({_tickFailures}/{MaxTickFailures}), skipping frame: {ex}");
            if (_tickFailures >= MaxTickFailures)
            {
                Logger.Log(LogLevel.Error, "CelesteRanked", $"[Player] {_tickFailures} failed ticks, exiting replay");
                ExitReplay();
            }
        }
        finally { _inFrameEnd = false; }
    }

    /// <summary>
    /// Input comes first and may stop playback or enter practice, hence the second check. The step
    /// count follows the speed: at 2x two frames per game frame; at 0.25x _accum gains 0.25 per
    /// call, so one step happens every fourth call. Stepping stops early once a frame ends the
    /// block, since the next room must bind first.
    /// </summary>
    private static void OnFrameEndInner(Level level)
    {
        if (_practice) { HandlePracticeInput(level); return; }
        HandleInput(level);
        if (_file == null || _practice) return;

        if (_bindPending)
            return;

        if (_finished && _finishTail > 0f) _finishTail -= Engine.RawDeltaTime;
        level.Frozen = _finished && _finishTail <= 0f;
        // Gameplay sounds pause whenever playback is paused or a menu holds it.
        Audio.PauseGameplaySfx = _paused || _picker != null || EscMenu.IsOpen;

        if (_finished || _paused || _picker != null || EscMenu.IsOpen)
        {
            SyncCassetteSong(level);
            return;
        }

        if (_holdForIntroWipe && level.Wipe != null) return;
        _holdForIntroWipe = false;

        float spd = Speeds[_speedIdx];
        int steps;
        if (spd >= 1f)
            steps = (int)spd;
        else
        {
            _accum += spd;
            steps = (int)_accum;
            _accum -= steps;
        }

        for (int i = 0; i < steps; i++)
            if (!AdvanceOneFrame(level)) break;
        SyncCassetteSong(level);
    }

    /// <summary>
    /// Set only while OnFrameEnd runs.
    /// </summary>
    private static bool _inFrameEnd;
    private const int MaxLoggedTickFailures = 5;
    private const int MaxTickFailures = 60;
    private static int _tickFailures;
    /// <summary>Sprite mode the live puppet was built with.</summary>
    private static int _puppetSpriteMode;

    /// <summary>
    /// Path the watched recording came from, or null; it becomes the ghost path after a POV switch.
    /// </summary>
    private static string _activePath;
    /// <summary>
    /// Lowest ghost opacity in percent, so a ghost never fades out entirely.
    /// </summary>
    private const int MinGhostOpacity = 5;
    /// <summary>
    /// Added to the watched run's frame when placing ghosts, in both alignment modes.
    /// </summary>
    private static int _activeOffsetFrames;

    /// <summary>Frame the modal stack last went empty on.</summary>
    private static ulong _modalClosedFrame;

    public static void SetActiveOffsetFrames(int frames) => _activeOffsetFrames = frames;

    /// <summary>
    /// Recorded so the press that closed a modal is not read again as a new pause on the same
    /// frame.
    /// </summary>
    internal static void MarkModalClosed() => _modalClosedFrame = Engine.FrameCounter;

    /// <summary>
    /// Moves the cursor one frame and applies it, returning false when nothing was applied. At a
    /// block's end it skips empty blocks, then either marks the replay finished or moves the cursor
    /// to the next block's start and queues a cut; Bind applies that first frame. Example: a block
    /// at 100 with 50 frames last applies frame 149.
    /// </summary>
    private static bool AdvanceOneFrame(Level level)
    {
        RoomBlock block = _file.Rooms[_blockIndex];
        uint nextFrame = _cursor + 1;
        if (nextFrame >= block.StartFrame + block.PlayerFrames.Count)
        {
            int next = _blockIndex + 1;
            while (next < _file.Rooms.Count && _file.Rooms[next].PlayerFrames.Count == 0) next++;
            if (next >= _file.Rooms.Count)
            {
                _finished = true;
                _finishTail = FinishTailSeconds;
                Audio.SetMusic(null, false, true);
                Logger.Log(LogLevel.Info, "CelesteRanked", "[Player] Reached end of replay");
                return false;
            }
            // Consecutive blocks with the same room name are cut with an unload instead of a
            // transition.
            bool sameRoom = _file.Rooms[next].RoomName == block.RoomName;
            _blockIndex = next;
            _cursor = _file.Rooms[next].StartFrame;
            QueueRoomCut(level, _file.Rooms[next], sameRoom, now: _inFrameEnd);
            return false;
        }

        _cursor = nextFrame;
        ApplyDataFrame(level, block, (int)(_cursor - block.StartFrame), animate: true);
        FireFrameEvents(level);
        return true;
    }

    /// <summary>
    /// The frame's one-shot effects, shared by advancing and by a room that bound without a pending seek.
    /// </summary>
    private static void FireFrameEvents(Level level)
    {
        FireSfx(); FireTrails(); FireDust(); FireSpeedRings(level); FireSlashFx();
        if (_file == null) return;
        // Music, core-mode and session-state events apply every event up to the cursor, unlike
        // sounds and particles, which fire only on their exact frame.
        while (_musicIdx < _file.Music.Count && _file.Music[_musicIdx].FrameIndex <= _cursor)
            ApplyMusicEvent(level, _file.Music[_musicIdx++]);
        while (_coreModeIdx < _file.CoreModes.Count && _file.CoreModes[_coreModeIdx].FrameIndex <= _cursor)
            ApplyCoreModeEvent(level, _file.CoreModes[_coreModeIdx++]);
        while (_sessionStateIdx < _file.SessionState.Count && _file.SessionState[_sessionStateIdx].FrameIndex <= _cursor)
            ApplySessionStateEvent(level, _file.SessionState[_sessionStateIdx++]);
        // The post-death wipe starts on the first frame at or after its scheduled frame.
        if (_wipeOutAtFrame >= 0 && _cursor >= _wipeOutAtFrame)
        {
            _wipeOutAtFrame = -1;
            level.DoScreenWipe(false);
        }
    }

    /// <summary>
    /// Applies everything recorded for one local frame except the one-shot events. animate is false
    /// during seeks and on a room's first bound frame, so sprites are placed without stepping.
    /// _boundEntitySet is rebuilt before the entity frames, so static-mover dragging sees this
    /// room's bindings.
    /// </summary>
    private static void ApplyDataFrame(Level level, RoomBlock block, int local, bool animate)
    {
        PlayerFrame pf = block.PlayerFrames[local];
        _prevPf = _lastPf;
        _lastPf = pf;
        // An animation index past the name table falls back to an empty name.
        string anim = pf.AnimationIndex < _file.AnimationNames.Count ? _file.AnimationNames[pf.AnimationIndex] : "";

        // A block may hold fewer screen frames than player frames; past that, a default screen
        // frame is recorded and the screen state is left as it was.
        ScreenFrame sf = local < block.ScreenFrames.Count ? block.ScreenFrames[local] : default;
        _lastSf = sf;
        if (local < block.ScreenFrames.Count) RetargetPuppetSprite(level, SpriteModeAt(block, local));

        if (_puppet != null)
        {
            // Hair style is looked up by absolute frame and, when present, sets the style, the
            // dash count given to the puppet, and the sprite tint.
            HairStyleEvent? live = _file.HairStyleAt(block.StartFrame + (uint)local);
            if (live is { } style) _puppet.ApplyHairStyle(style);
            _puppet.ApplyFrame(pf, anim, animate, live?.Dashes, sf);
            if (live is { } styleTint) _puppet.Sprite.Color = styleTint.SpriteTint ?? Color.White;
        }
        level.Camera.Position = new Vector2(pf.CameraX, pf.CameraY);
        level.Wind = new Vector2(pf.WindX, pf.WindY);
        if (local < block.ScreenFrames.Count)
        {
            ScreenState.Apply(level, sf, _puppet);
            ApplySkipFade(level, block, local);
        }
        UpdateOldRoomTransition(level);
        ProcessPendingSpawns(level, block.StartFrame + (uint)local);
        ApplySpikeSegments(block.StartFrame + (uint)local);

        _boundEntitySet.Clear();
        foreach (Binding b in _bound.Values) _boundEntitySet.Add(b.Entity);

        if (local < block.EntityFrames.Count)
            foreach (EntityFrame ef in block.EntityFrames[local]) ApplyEntityFrame(ef);

        Vector2 target = new(pf.X, pf.Y);
        bool puppetVisible = pf.Visible != 0;
        if (_parked != null && _parked.Scene != null) _parked.Position = target;
        foreach (Binding b in _bound.Values)
        {
            b.Handler?.Invoke(b.Entity, b.LastFlags, target, puppetVisible);
            if (animate && b.Entity.Visible && b.Entity.Scene != null) b.Sprite?.Update();
        }

        // Ghosts get the frames elapsed in this room visit plus the active offset.
        if (_ghosts.Count > 0) ApplyGhosts(level, (int)(_cursor - _roomVisitStartFrame) + _activeOffsetFrames, animate);
    }

    /// <summary>
    /// The sprite mode to use for this frame. A block starting at frame zero takes its mode from the second
    /// sample for its first frame.
    /// </summary>
    private static int SpriteModeAt(RoomBlock block, int local) =>
        block.StartFrame == 0 && local == 0 && block.ScreenFrames.Count > 1
            ? block.ScreenFrames[1].SpriteMode
            : block.ScreenFrames[local].SpriteMode;

    /// <summary>
    /// Rebuilds the player stand-in when the recording moves to another sprite mode, carrying over its
    /// visibility, depth, dashes and pose.
    /// </summary>
    private static void RetargetPuppetSprite(Level level, int mode)
    {
        if (_puppet == null || _puppetSpriteMode == mode) return;
        _puppetSpriteMode = mode;

        PlayerPuppet replacement = CreateActivePuppet(_puppet.Position, mode);
        replacement.Visible = _puppet.Visible;
        replacement.Depth = _puppet.Depth;
        replacement.Dashes = _puppet.Dashes;
        replacement.CopyPoseFrom(_puppet);
        PlayerPuppet.Retire(_puppet);
        _puppet = replacement;
        level.Add(replacement);
    }

    /// <summary>
    /// GhostSkin turns the packed sprite mode into a sprite mode and an optional skin path; the
    /// active puppet takes no tint.
    /// </summary>
    private static PlayerPuppet CreateActivePuppet(Vector2 position, int packed)
    {
        GhostSkin.Resolve(packed, out PlayerSpriteMode mode, out string path);
        return new PlayerPuppet(position, mode, null, path);
    }

    /// <summary>
    /// Leaves every trigger that playback entered, calling <see cref="Trigger.OnLeave"/> on the parked player,
    /// and forgets them.
    /// </summary>
    internal static void FlushInsideTriggers()
    {
        // Each trigger is guarded on its own, so one failing OnLeave does not stop the rest.
        foreach (Trigger trigger in _insideTriggers)
        {
            try
            {
                trigger.Triggered = false;
                if (_parked != null) trigger.OnLeave(_parked);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Player] Trigger {trigger.GetType().Name} throwed on leave: {ex.GetType().Name}");
            }
        }
        _insideTriggers.Clear();
        // Clearing the failure set lets a failing trigger type be logged again in the next room.
        _triggerFailures.Clear();
    }

    /// <summary>
    /// Replays a trigger's inside/outside edge onto the parked player so the trigger fires the same way it
    /// would during a real run.
    /// </summary>
    private static void ReplayTrigger(Trigger trigger, byte prevFlags, byte flags)
    {
        // Skipped while seeking, so a seek never runs enter or leave callbacks; wind attack
        // triggers are never replayed. Bit 2 of the flags is the inside state, and the pair of
        // states selects enter, stay or leave.
        if (!ReplayTriggers || _parked == null || _seeking || trigger is WindAttackTrigger) return;
        bool prevInside = (prevFlags & 2) != 0;
        bool nowInside = (flags & 2) != 0;
        if (!prevInside && !nowInside) return;

        try
        {
            if (nowInside && !prevInside)
            {
                trigger.Triggered = true;
                _insideTriggers.Add(trigger);
                trigger.OnEnter(_parked);
            }
            else if (nowInside) trigger.OnStay(_parked);
            else
            {
                trigger.Triggered = false;
                _insideTriggers.Remove(trigger);
                trigger.OnLeave(_parked);
            }
        }
        catch (Exception ex)
        {
            string name = trigger.GetType().FullName ?? trigger.GetType().Name;
            // Failures are logged once per type until the next flush.
            if (_triggerFailures.Add(name))
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Player] Trigger {name} throwed during playback: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Moves the static movers attached to a platform along with it, since setting the platform's position
    /// directly does not carry them.
    /// </summary>
    /// <remarks>
    /// A mover whose own entity is bound to the recording is skipped, as the recording already places it.
    /// </remarks>
    private static void DragStaticMovers(Platform platform, Vector2 delta)
    {
        // Null movers and movers without an entity are skipped; a throwing mover is logged at
        // debug level and the others still move.
        foreach (StaticMover sm in platform.staticMovers)
        {
            Entity owner = sm?.Entity;
            if (owner == null) continue;
            if (_boundEntitySet.Contains(owner)) continue;

            try { sm.Move(delta); }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Debug, "CelesteRanked", $"[Player] Static mover {owner.GetType().Name} threw on move: {ex.Message}");
            }
        }
    }

    private static void ApplyEntityFrame(in EntityFrame ef)
    {
        // Frames for ids with no binding in this room, such as entries that never bound, are
        // ignored.
        if (!_bound.TryGetValue(ef.EntityId, out Binding b)) return;

        // Bit 1 is visibility and bit 8 hides the entity even with bit 1 set. LastFlags is updated
        // before the trigger branch, so trigger edges compare consecutive frames.
        bool visible = (ef.Flags & 1) != 0;
        byte prevFlags = b.LastFlags;
        b.LastFlags = ef.Flags;
        b.Entity.Visible = visible && (ef.Flags & 8) == 0;

        // A trigger only replays its inside state and is never moved or redrawn from the frame.
        if (b.Entity is Trigger t) { ReplayTrigger(t, prevFlags, ef.Flags); return; }

        if ((ef.Flags & EntityFrame.FlagHasHair) != 0)
        {
            PlayerHair hair = b.Entity.Get<PlayerHair>();
            if (hair != null) hair.Color = new Color(ef.HairR, ef.HairG, ef.HairB);
        }
        // Without the tint flag the colour is reset to white, so a tint does not linger after the
        // recording drops it.
        if (b.Sprite != null)
            b.Sprite.Color = (ef.Flags & EntityFrame.FlagHasTint) != 0
                ? new Color(ef.TintR, ef.TintG, ef.TintB) : Color.White;

        // Self-driven entities move themselves, so only the extra value is handed on here.
        if (b.SelfDriven)
        {
            b.ExtraHandler?.Invoke(b.Entity, ef.Extra);
            return;
        }

        Vector2 target = new(ef.X, ef.Y);
        // Setting a platform's Position leaves its static movers behind, so the delta is applied
        // to them separately; a zero delta skips that.
        if (b.Entity is Platform p)
        {
            Vector2 delta = target - p.Position;
            p.Position = target;
            if (delta != Vector2.Zero) DragStaticMovers(p, delta);
        }
        else
            b.Entity.Position = target;

        // Bit n of GfxMask sets the visibility of the n-th graphics component, for the first eight
        // only. Example: mask 0b101 shows the first and third and hides the second.
        int gi = 0;
        foreach (Component c in b.Entity.Components)
        {
            if (c is GraphicsComponent g)
            {
                g.Visible = ((ef.GfxMask >> gi) & 1) != 0;
                if (++gi == 8) break;
            }
        }

        // 65535 and indices past the name table are skipped, and Play only runs when the name
        // changes, so an animation is not restarted on every frame.
        if (ef.AnimIndex != 65535 && ef.AnimIndex < _file.AnimationNames.Count)
        {
            string anim = _file.AnimationNames[ef.AnimIndex];
            if (anim != b.CurrentAnim)
            {
                b.CurrentAnim = anim;
                try { b.Sprite?.Play(anim); }
                catch (Exception ex) { Logger.Log(LogLevel.Debug, "CelesteRanked", $"[Player] Failed to play entity anim '{anim}': {ex.Message}"); }
            }
        }

        b.ExtraHandler?.Invoke(b.Entity, ef.Extra);
    }

    /// <summary>
    /// Both the normal and the golden death sound count.
    /// </summary>
    private static bool IsDeathSfx(string path) =>
        path is "event:/char/madeline/death" or "event:/new_content/char/madeline/death_golden";

    private static void FireSfx()
    {
        if (_file == null) return;
        var sfx = _file.Sfx;
        // Events behind the cursor are consumed silently; only those on the cursor frame act.
        while (_sfxIdx < sfx.Count && sfx[_sfxIdx].FrameIndex <= _cursor)
        {
            // The event's list index becomes the key of the active-instance map, so two plays of
            // one sound stay separate and each stops on its own frame.
            int at = _sfxIdx;
            SfxEvent s = sfx[at];
            _sfxIdx++;
            if (s.FrameIndex != _cursor) continue;
            string path = s.SfxIndex < _file.SfxNames.Count ? _file.SfxNames[s.SfxIndex] : "";

            // A death sound spawns the burst at the event's position, or at the last dead body's
            // spawn when it has none; seeks suppress it.
            if (!_seeking && IsDeathSfx(path) && Engine.Scene is Level corpseLevel)
                SpawnDeathBurst(corpseLevel, s.HasPosition != 0 ? new Vector2(s.X, s.Y) : _deathBodyPos);

            // Cassette beats are played by the cassette song instead, and nothing is played above 2x speed.
            if (Speeds[_speedIdx] <= 2f && !IsCassetteDrivenSfx(s.SfxIndex) && path.Length > 0)
            {
                FMOD.Studio.EventInstance ei = s.HasPosition != 0
                    ? Audio.Play(path, new Vector2(s.X, s.Y))
                    : Audio.Play(path);
                // Only valid instances are kept for stopping later.
                if (ei.isValid()) _activeSfxByEventIndex[at] = ei;
                if (!_seeking && IsHeartCollectSfx(path) && Engine.Scene is Level heartLevel)
                    HeartCollectBurst(heartLevel);
            }
        }
        if (_activeSfxByEventIndex.Count == 0) return;

        List<int> expired = null;
        foreach ((int eventIndex, FMOD.Studio.EventInstance ei) in _activeSfxByEventIndex)
        {
            // Keys index _file.Sfx, so the map must be emptied whenever _file changes; SwitchPovTo
            // calls StopAllSfx before switching.
            if (sfx[eventIndex].StopFrameIndex > _cursor)
            {
                // Still sounding; dropped once the instance has finished on its own.
                if (!ei.isValid()) (expired ??= []).Add(eventIndex);
                continue;
            }
            // Setting the end parameter lets the event play its own ending; when that call fails
            // the instance is stopped with fade-out instead, and any exception from a released
            // instance is swallowed.
            try { if (ei.isValid() && ei.setParameterValue("end", 1f) != FMOD.RESULT.OK) ei.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT); }
            catch { }
            (expired ??= []).Add(eventIndex);
        }
        if (expired != null) foreach (int eventIndex in expired) _activeSfxByEventIndex.Remove(eventIndex);
    }

    /// <summary>
    /// Stops every tracked instance with fade-out; called on each seek, POV switch, practice change
    /// and stop.
    /// </summary>
    private static void StopAllSfx()
    {
        foreach (FMOD.Studio.EventInstance ei in _activeSfxByEventIndex.Values)
        {
            try { if (ei.isValid()) ei.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT); } catch { }
        }
        _activeSfxByEventIndex.Clear();
    }

    /// <summary>
    /// Always the default tint.
    /// </summary>
    internal static Color NextGhostTint() => DefaultGhostTint;

    /// <summary>
    /// Takes look, opacity and label settings from the module settings, with opacity raised to at
    /// least 5. Trails and speed rings are grouped by frame, and every PlayerDeadBody spawn becomes
    /// a death effect at its frame; a second body on the same frame replaces the first.
    /// </summary>
    private static GhostStream BuildGhostStream(ReplayFile file, string path, string label, Color tint)
    {
        CelesteRankedModuleSettings s = CelesteRankedModule.Settings;
        GhostStream g = new()
        {
            File = file,
            Path = path,
            Label = label,
            Tint = tint,
            Mode = _globalGhostMode,
            Look = s.OpponentGhostLook,
            Opacity = Math.Max(s.LiveGhostOpacity, MinGhostOpacity),
            ShowLabel = s.ShowGhostLabels,
        };
        foreach (TrailEvent tr in file.Trails)
        {
            if (!g.TrailsByFrame.TryGetValue(tr.FrameIndex, out List<TrailEvent> list))
                g.TrailsByFrame[tr.FrameIndex] = list = new();
            list.Add(tr);
        }
        foreach (SpeedRingEvent sr in file.SpeedRings)
        {
            if (!g.SpeedRingsByFrame.TryGetValue(sr.FrameIndex, out List<SpeedRingEvent> list))
                g.SpeedRingsByFrame[sr.FrameIndex] = list = new();
            list.Add(sr);
        }
        foreach (RoomBlock rb in file.Rooms)
            foreach (EntityManifestEntry me in rb.Entities)
                if (me.TypeName == "Celeste.PlayerDeadBody")
                    g.DeathsByFrame[me.SpawnFrame] = new Vector2(me.SpawnX, me.SpawnY);
        return g;
    }

    public static bool LoadGhost(ReplayFile file, string path, string label, Color tint)
    {
        // Compatibility is only checked against a loaded primary; with nothing playing, any file
        // is accepted.
        if (_file != null && !GhostCatalog.IsCompatible(_file, file))
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Player] Ghost rejected (different map/seed): {label}");
            return false;
        }
        // A ghost already loaded from the same path, compared without case, counts as success and
        // is not added twice.
        if (_ghosts.Any(g => string.Equals(g.Path, path, StringComparison.OrdinalIgnoreCase)))
            return true;
        _ghosts.Add(BuildGhostStream(file, path, label, tint));
        // The new ghost is placed in the current room at once rather than at the next room load.
        if (_file != null) ResolveGhostRooms(_file.Rooms[_blockIndex].RoomName);
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Player] Ghost loaded: {label} ({file.Rooms.Select(r => r.RoomName).Distinct().Count()} rooms, {file.TotalTimeSeconds:F1}s)");
        return true;
    }
    public static void ClearGhosts()
    {
        foreach (GhostStream g in _ghosts) PlayerPuppet.Retire(g.Puppet);
        _ghosts.Clear();
    }

    public static int GhostCount => _ghosts.Count;
    /// <summary>
    /// Compares paths without case, as LoadGhost does; -1 when absent.
    /// </summary>
    internal static int IndexOfGhost(string path) => _ghosts.FindIndex(g => string.Equals(g.Path, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Snapshot of one ghost for the UI; InRoom is true while the ghost has a puppet.
    /// </summary>
    public readonly record struct GhostInfo(string Path, string Label, bool Visible, GhostAlignMode Mode, int OffsetFrames, bool InRoom, bool HasDelta, long DeltaMs, uint CurrentAbsFrame, uint TotalFrames, Color Tint, GhostLook Look, int Opacity, bool ShowLabel);

    /// <summary>
    /// Builds a new list on each read.
    /// </summary>
    public static IReadOnlyList<GhostInfo> Ghosts => _ghosts.Select(g =>
        new GhostInfo(g.Path, g.Label, g.Visible, g.Mode, g.OffsetFrames, g.Puppet != null, g.HasDelta, g.DeltaMs, g.CurrentAbsFrame, TotalFramesOf(g.File), g.Tint, g.Look, g.Opacity, g.ShowLabel))
        .ToList();

    public static void SetGhostVisible(int index, bool visible) { if (Valid(index)) _ghosts[index].Visible = visible; }

    public static void SetGhostTint(int index, Color tint)
    {
        if (!Valid(index)) return;
        GhostStream g = _ghosts[index];
        g.Tint = tint;
        // The puppet is retired so the next ApplyGhosts rebuilds it with the new tint.
        PlayerPuppet.Retire(g.Puppet);
        g.Puppet = null;
    }

    public static void SetGhostLook(int index, GhostLook look)
    {
        if (!Valid(index)) return;
        GhostStream g = _ghosts[index];
        g.Look = look;
        // Retired for the same reason, so the new look takes effect on the next frame.
        PlayerPuppet.Retire(g.Puppet);
        g.Puppet = null;
    }

    public static void SetGhostOpacity(int index, int opacity)
    {
        // Opacity is kept between 5 and 100 percent.
        if (Valid(index)) _ghosts[index].Opacity = Math.Clamp(opacity, MinGhostOpacity, 100);
    }

    public static void SetGhostShowLabel(int index, bool show) { if (Valid(index)) _ghosts[index].ShowLabel = show; }

    public static void SetGhostOffsetFrames(int index, int frames) { if (Valid(index)) _ghosts[index].OffsetFrames = frames; }

    private static bool Valid(int i) => i >= 0 && i < _ghosts.Count;

    public static GhostAlignMode GlobalGhostMode
    {
        get => _globalGhostMode;
        // Setting the global mode overrides every ghost's own mode.
        set { _globalGhostMode = value; foreach (GhostStream g in _ghosts) g.Mode = value; }
    }

    /// <summary>
    /// The replay name when set, otherwise the player id.
    /// </summary>
    public static string ActiveLabel =>
        _file != null ? (string.IsNullOrEmpty(_file.ReplayName) ? _file.PlayerId : _file.ReplayName) : "";

    public static int ActiveOffsetFrames => _activeOffsetFrames;

    /// <summary>
    /// An empty block yields its start frame instead of wrapping below it.
    /// </summary>
    private static uint LastFrameOf(RoomBlock b) => b.StartFrame + (uint)Math.Max(b.PlayerFrames.Count - 1, 0);

    private static (int distinctRooms, int deaths) ProgressAt(ReplayFile f, uint frame)
    {
        HashSet<string> seen = new();
        foreach (RoomBlock b in f.Rooms)
        {
            // Blocks are walked in order and the walk stops at the first one starting after the
            // frame; empty blocks do not count as reached. Example: blocks A at 0, B at 300 and A
            // at 600 give 2 distinct rooms at frame 650.
            if (b.StartFrame > frame) break;
            if (b.PlayerFrames.Count > 0) seen.Add(b.RoomName);
        }
        // Deaths are the recorded death events at or before the frame.
        int deaths = f.Events.Count(e => e.Type == ReplayEventType.Death && e.FrameIndex <= frame);
        return (seen.Count, deaths);
    }

    private static int MapRoomTotal(ReplayFile f)
        => (Engine.Scene as Level)?.Session.MapData?.Levels?.Count is > 0 and var n
            ? n
            : f.Rooms.Select(r => r.RoomName).Distinct().Count();

    /// <summary>
    /// The same rule as TotalFrames, applied to any file.
    /// </summary>
    private static uint TotalFramesOf(ReplayFile f) => f.Rooms.Count == 0
        ? 0
        : f.Rooms[^1].StartFrame + (uint)f.Rooms[^1].PlayerFrames.Count;

    /// <summary>
    /// Yields tags only for ghosts with a visible puppet and labels on; the delta text is empty
    /// while the ghost's entry time is unknown.
    /// </summary>
    public static IEnumerable<(string label, Color tint, Vector2 pos, string delta)> ActiveGhostTags()
    {
        foreach (GhostStream g in _ghosts)
        {
            if (g.Puppet == null || !g.Puppet.Visible || !g.ShowLabel) continue;
            string d = g.HasDelta ? FormatDelta(g.DeltaMs) : "";
            yield return (g.Label, g.Tint, g.Puppet.Position, d);
        }
    }

    /// <summary>
    /// Signed seconds to one decimal: 1234 gives "+1.2s", -500 gives "-0.5s", and zero gives "0.0s"
    /// without a sign.
    /// </summary>
    private static string FormatDelta(long ms)
    {
        if (ms == 0) return "0.0s";
        return $"{(ms > 0 ? "+" : "-")}{Math.Abs(ms) / 1000f:0.0}s";
    }

    /// <summary>
    /// For each ghost, finds the first block of its file in the room with player frames, its entry
    /// time difference, and the run of consecutive blocks of that room starting there. Example:
    /// ghost blocks A, A, B, A with room A give BlockIndex 0 and VisitBlocks 0 and 1; the later
    /// return to A is not in the list. A ghost that never entered keeps BlockIndex -1 and no delta.
    /// </summary>
    private static void ResolveGhostRooms(string activeRoomName)
    {
        // Zero when the current block has no frames.
        uint activeFirstMs = (_file != null && _blockIndex < _file.Rooms.Count && _file.Rooms[_blockIndex].PlayerFrames.Count > 0)
            ? _file.Rooms[_blockIndex].PlayerFrames[0].SessionTimeMs : 0;
        foreach (GhostStream g in _ghosts)
        {
            g.BlockIndex = -1;
            g.HasDelta = false;
            g.ProgressFrame = null;
            g.VisitBlocks.Clear();
            for (int i = 0; i < g.File.Rooms.Count; i++)
            {
                RoomBlock b = g.File.Rooms[i];
                if (b.RoomName != activeRoomName || b.PlayerFrames.Count == 0) continue;
                g.BlockIndex = i;
                g.DeltaMs = (long)b.PlayerFrames[0].SessionTimeMs - activeFirstMs;
                g.HasDelta = true;
                for (int cont = i; cont < g.File.Rooms.Count; cont++)
                {
                    RoomBlock next = g.File.Rooms[cont];
                    if (next.RoomName != activeRoomName) break;
                    g.VisitBlocks.Add(cont);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Places each visible ghost for the current frame and retires the puppet of any ghost hidden
    /// or out of this room. RoomRelative counts frames from the watched run's room entry;
    /// TimeAligned uses the absolute cursor plus both offsets and only shows the ghost when that
    /// frame of its file lies in the room the level has loaded.
    /// </summary>
    private static void ApplyGhosts(Level level, int activeLocal, bool animate)
    {
        foreach (GhostStream g in _ghosts)
        {
            RoomBlock block = null;
            int local = 0;
            bool inRoom = g.Visible;
            if (inRoom && g.Mode == GhostAlignMode.RoomRelative)
            {
                int ghostLocal = activeLocal + g.OffsetFrames;
                if (g.BlockIndex >= 0 && ghostLocal >= 0 && TryResolveVisitFrame(g, ghostLocal, out block, out local))
                {
                    g.ProgressFrame = block.StartFrame + (uint)local;
                }
                else
                {
                    inRoom = false;
                    // Once past the end of its visits, the ghost's progress stays at its last
                    // frame in the room.
                    if (g.BlockIndex >= 0 && ghostLocal >= 0 && g.VisitBlocks.Count > 0)
                        g.ProgressFrame = LastFrameOf(g.File.Rooms[g.VisitBlocks[^1]]);
                }
            }
            else if (inRoom) // GhostAlignMode.TimeAligned
            {
                long target = _cursor + _activeOffsetFrames + g.OffsetFrames;
                uint total = TotalFramesOf(g.File);
                // Progress is clamped to the ghost's last frame and is null before its start or
                // for an empty file. Example: target 900 against a 600-frame ghost gives progress
                // 599 while the ghost itself is hidden.
                g.ProgressFrame = target < 0 || total == 0
                    ? null
                    : (uint)Math.Min(target, (long)total - 1);
                if (target < 0 || !FindFrameInFile(g.File, (uint)target, out int bi, out local)) inRoom = false;
                else
                {
                    block = g.File.Rooms[bi];
                    if (block.RoomName != level.Session?.Level) inRoom = false;
                }
            }

            if (!inRoom)
            {
                if (g.Puppet != null) { PlayerPuppet.Retire(g.Puppet); g.Puppet = null; }
                continue;
            }

            g.CurrentAbsFrame = block.StartFrame + (uint)local;
            PlayerFrame frame = block.PlayerFrames[local];
            bool showPlayback = g.Look == GhostLook.Playback;
            int packed = local < block.ScreenFrames.Count ? block.ScreenFrames[local].SpriteMode : 0;

            // A puppet is rebuilt when missing, gone from the level, switched look, or for skinned
            // looks changed sprite mode; the playback look ignores sprite mode.
            bool rebuilt = g.Puppet == null || !g.Puppet.IsIn(level) || g.PuppetLook != g.Look || (!showPlayback && g.PuppetPacked != packed);
            if (rebuilt)
            {
                PlayerPuppet.Retire(g.Puppet);
                PlayerSpriteMode look = PlayerSpriteMode.Playback;
                string path = null;
                if (!showPlayback) GhostSkin.Resolve(packed, out look, out path);
                // Ghosts sit at depth 1, and only the playback look takes the tint.
                g.Puppet = new PlayerPuppet(new Vector2(frame.X, frame.Y), look, showPlayback ? g.Tint : null, path)
                    { Depth = 1, Dashes = frame.Dashes };
                g.Puppet.AddTo(level);
                g.PuppetLook = g.Look;
                g.PuppetPacked = packed;
            }
            PlayerPuppet ghost = g.Puppet;
            HairStyleEvent? style = showPlayback ? null : g.File.HairStyleAt(g.CurrentAbsFrame);
            if (style is { } live) ghost.ApplyHairStyle(live);
            // A freshly built puppet has no hair history to settle against.
            if (rebuilt) ghost.SnapHair();
            string anim = frame.AnimationIndex < g.File.AnimationNames.Count ? g.File.AnimationNames[frame.AnimationIndex] : "";
            ghost.ApplyFrame(frame, anim, animate, style?.Dashes, default);
            if (style is { } liveTint) ghost.Sprite.Color = liveTint.SpriteTint ?? Color.White;
            // Opacity scales the sprite colour and hair alpha; effects use the tint in the
            // playback look and the recorded colours otherwise, scaled the same way.
            float fade = g.Opacity / 100f;
            ghost.Sprite.Color = ghost.Sprite.Color * fade;
            ghost.Hair.Alpha = fade;

            Color recorded = new(frame.HairR, frame.HairG, frame.HairB);
            Color effectColor = (showPlayback ? g.Tint : recorded) * fade;

            if (g.TrailsByFrame.TryGetValue(g.CurrentAbsFrame, out List<TrailEvent> trails))
                foreach (TrailEvent t in trails)
                    TrailManager.Add(new Vector2(t.X, t.Y), ghost.Sprite, ghost.Hair,
                        new Vector2(t.ScaleX, t.ScaleY),
                        showPlayback ? effectColor : new Color(t.R, t.G, t.B) * fade,
                        t.Depth, t.Duration, false, false);

            if (g.SpeedRingsByFrame.TryGetValue(g.CurrentAbsFrame, out List<SpeedRingEvent> rings))
                foreach (SpeedRingEvent r in rings)
                    level.Add(Engine.Pooler.Create<SpeedRing>().Init(new Vector2(r.X, r.Y), r.Angle,
                        showPlayback ? effectColor : new Color(r.R, r.G, r.B) * fade));

            // A ghost death shows the death effect at the recorded body position, coloured like
            // the ghost's other effects.
            if (!_seeking && g.DeathsByFrame.TryGetValue(g.CurrentAbsFrame, out Vector2 deathAt))
            {
                Entity burst = new(deathAt) { Depth = -1000000 };
                DeathEffect fx = new(effectColor, null) { OnEnd = burst.RemoveSelf };
                burst.Add(fx);
                level.Add(burst);
            }
        }
    }

    private static bool FindFrameInFile(ReplayFile file, uint frame, out int blockIndex, out int local)
    {
        // Linear scan; each block's end is exclusive.
        for (int i = 0; i < file.Rooms.Count; i++)
        {
            RoomBlock b = file.Rooms[i];
            if (frame >= b.StartFrame && frame < b.StartFrame + b.PlayerFrames.Count)
            { blockIndex = i; local = (int)(frame - b.StartFrame); return true; }
        }
        blockIndex = -1; local = 0; return false;
    }

    /// <summary>
    /// Resolves a RoomRelative ghost's location by walking the room's recorded visits in order, moving on to
    /// the next visit once a visit's frames run out.
    /// </summary>
    private static bool TryResolveVisitFrame(GhostStream g, int elapsed, out RoomBlock block, out int local)
    {
        // Example: visits of 100 and 50 frames with elapsed 120 give the second block at local 20;
        // elapsed 150 or more finds nothing.
        foreach (int i in g.VisitBlocks)
        {
            RoomBlock b = g.File.Rooms[i];
            if (elapsed < b.PlayerFrames.Count) { block = b; local = elapsed; return true; }
            elapsed -= b.PlayerFrames.Count;
        }
        block = null; local = 0;
        return false;
    }

    // --- POV switching mid-playback ---

    /// <summary>
    /// Switches the watched run to the first loaded ghost present in the room, searching in the given
    /// direction.
    /// </summary>
    internal static void CyclePov(Level level, int direction)
    {
        int n = _ghosts.Count;
        // A non-negative direction takes the lowest-index ghost present in the room, a negative
        // one the highest; nothing happens when none is present.
        for (int step = 0; step < n; step++)
        {
            int idx = direction >= 0 ? step : (n - 1 - step);
            if (_ghosts[idx].BlockIndex < 0) continue;
            SwitchPovTo(level, idx);
            return;
        }
    }

    /// <summary>
    /// Swaps the watched run for a loaded ghost: the ghost's file becomes the primary and is rebound onto its
    /// own block in this room, while the previously watched run becomes a ghost.
    /// </summary>
    internal static void SwitchPovTo(Level level, int ghostIndex)
    {
        // Refused while a room is binding.
        if (_file == null || !Valid(ghostIndex) || _bindPending) return;
        GhostStream g = _ghosts[ghostIndex];
        if (g.BlockIndex < 0)
        {
            Logger.Log(LogLevel.Info, "CelesteRanked", "[Player] POV switch: ghost not present in this room. Ignored");
            return;
        }

        // The outgoing run's file, path, room and label are captured before _file changes, to
        // rebuild it as a ghost afterwards.
        ReplayFile prevFile = _file;
        string prevPath = _activePath ?? "";
        string prevRoom = _file.Rooms[_blockIndex].RoomName;
        string prevLabel = ActiveLabel;

        RoomBlock newBlock = g.File.Rooms[g.BlockIndex];
        _ghosts.RemoveAt(ghostIndex);
        PlayerPuppet.Retire(g.Puppet);

        // Sounds stop before the file changes, since their keys index the old file's sound list.
        StopAllSfx();
        _file = g.File;
        _activePath = g.Path;
        _blockIndex = g.BlockIndex;
        _cursor = newBlock.StartFrame;
        // The new primary starts at its own entry into the room, so the visit start and offset
        // reset.
        _roomVisitStartFrame = newBlock.StartFrame;
        _activeOffsetFrames = 0;
        _finished = false;
        _wipeOutAtFrame = -1;

        // The old run rejoins as the last ghost with the default tint and is placed against the
        // room being watched.
        _ghosts.Add(BuildGhostStream(prevFile, prevPath, prevLabel, NextGhostTint()));
        ResolveGhostRooms(prevRoom);

        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Player] POV switch. Now watching {g.Label}, room {prevRoom}");
        // Bind runs directly, without reloading the level, since the room stays the same; the
        // event pointers then move to the new file's cursor.
        Bind(level, newBlock);
        RepositionEventPointers();
    }

    private static bool ChordRepeat(string id, ComboBinding binding)
    {
        // A fresh press fires at once and resets the counter, and a release resets it too.
        if (binding.Pressed) { _holdFrames[id] = 0; return true; }
        if (!binding.Check) { _holdFrames[id] = 0; return false; }
        int f = _holdFrames.TryGetValue(id, out int v) ? v + 1 : 1;
        _holdFrames[id] = f;
        // Initial delay before repeat, then one step every 6 frames while held.
        return f > OldRoomMinFrames && f % 6 == 0;
    }

    /// <remarks>
    /// The pause request is ignored on the frame a modal closed, so the same press does not reopen it.
    /// </remarks>
    private static void HandleInput(Level level)
    {
        // A practice request made during a transition is honoured on the first frame after it
        // ends.
        if (_practicePending && !level.Transitioning)
        {
            EnterPractice(level);
            return;
        }

        bool pauseRequested = _modalClosedFrame != Engine.FrameCounter &&
            RawMenuInput.PressedWhileTyping(Input.Pause, Keys.Escape);
        // An open modal takes all input for the frame; the pause key only closes the escape menu
        // when it allows closing.
        if (EscMenu.IsOpen)
        {
            EscMenu.Update();
            if (pauseRequested && EscMenu.CanClose) EscMenu.CloseAndResume();
            return;
        }
        if (GhostPanel.IsOpen)
        {
            GhostPanel.Update();
            if (RankedKeys.GhostPanel.Pressed) GhostPanel.Close();
            return;
        }
        if (_picker != null)
        {
            if (RankedKeys.RoomPicker.Pressed) ClosePicker(level);
            return;
        }

        // Pausing also opens the escape menu.
        if (pauseRequested)
        {
            _paused = true;
            EscMenu.Open(level);
            return;
        }

        if (RankedKeys.PausePlay.Pressed && !_finished) TogglePausePlay();
        if (RankedKeys.SpeedUp.Pressed) SpeedUp();
        if (RankedKeys.SpeedDown.Pressed) SpeedDown();

        // Navigation keys are ignored while a room binds, since every seek needs a bound room.
        if (!_bindPending)
        {
            if (ChordRepeat("seekB", RankedKeys.SeekBack)) SeekBackward();
            if (ChordRepeat("seekF", RankedKeys.SeekForward)) SeekForward();
            if (ChordRepeat("stepF", RankedKeys.StepForward) && !_finished) StepForwardOneFrame(level);
            if (ChordRepeat("stepB", RankedKeys.StepBack)) StepBackOneFrame(level);
            if (RankedKeys.PrevDeath.Pressed) JumpToDeath(-1);
            if (RankedKeys.NextDeath.Pressed) JumpToDeath(1);
            if (RankedKeys.RoomPicker.Pressed) OpenPicker(level);
            if (RankedKeys.PlayFromHere.Pressed) EnterPractice(level);
            if (RankedKeys.ToggleGhosts.Pressed) ToggleGhostsVisibility();
            // The POV key always switches to the first ghost in the list.
            if (RankedKeys.SwitchPov.Pressed) SwitchPovTo(level, 0);
            if (RankedKeys.GhostPanel.Pressed) OpenGhostPanel(level);
        }

        HandleDebugToolInput();
    }

    /// <summary>
    /// Also runs in practice, so hitboxes and the info HUD can be toggled while playing.
    /// </summary>
    private static void HandleDebugToolInput()
    {
        if (RankedKeys.Hitboxes.Pressed) TAS.Module.TasSettings.ShowHitboxes = !TAS.Module.TasSettings.ShowHitboxes;
        if (RankedKeys.InfoHud.Pressed) ShowInfoHud = !ShowInfoHud;
    }

    /// <summary>
    /// Ignored once finished; plays the game's own pause or unpause sound.
    /// </summary>
    public static void TogglePausePlay()
    {
        if (_finished) return;
        _paused = !_paused;
        Audio.Play(_paused ? "event:/ui/game/pause" : "event:/ui/game/unpause");
    }

    /// <summary>
    /// The speed index stays inside the Speeds table.
    /// </summary>
    public static void SpeedUp() { if (_speedIdx < Speeds.Length - 1) _speedIdx++; }
    public static void SpeedDown() { if (_speedIdx > 0) _speedIdx--; }

    /// <summary>
    /// Seeks move 300 frames; the long cast lets a backward target go below zero before SeekTo
    /// clamps it.
    /// </summary>
    public static void SeekBackward() => SeekTo((long)_cursor - 300);
    public static void SeekForward() => SeekTo(_cursor + 300);

    /// <summary>
    /// Pauses first so the frame stays put; when the frame ends the block, the cursor moves to the
    /// next block and the cut is queued instead. The command console is closed.
    /// </summary>
    public static void StepForwardOneFrame(Level level)
    {
        if (_finished) return;
        _paused = true;
        AdvanceOneFrame(level);
        Engine.Commands.Open = false;
    }

    /// <summary>
    /// Stepping back is a one-frame seek, so it takes the keyframe path.
    /// </summary>
    public static void StepBackOneFrame(Level level)
    {
        _paused = true;
        SeekTo((long)_cursor - 1);
        Engine.Commands.Open = false;
    }


    public static bool AnyGhostsVisible => _ghosts.Any(g => g.Visible);

    /// <summary>
    /// Shows every ghost when none is visible, otherwise hides them all.
    /// </summary>
    public static void ToggleGhostsVisibility()
    {
        bool newVal = !AnyGhostsVisible;
        foreach (GhostStream g in _ghosts) g.Visible = newVal;
    }

    /// <remarks>
    /// Lands sixty frames before the chosen death. Backward skips a death whose lead-in the cursor is still
    /// inside, so repeated presses step from one death to the previous one.
    /// </remarks>
    internal static void JumpToDeath(int direction)
    {
        if (_file == null) return;
        const uint DeathLeadInFrames = 60;
        long target = -1;
        // Example with the cursor at 500: forward needs a death after 560; backward takes the
        // latest death before 410, since a death at 450 plus 60 and 30 frames gives 540, not below
        // 500.
        foreach (ReplayEvent e in _file.Events)
        {
            if (e.Type != ReplayEventType.Death) continue;
            if (direction < 0)
            {
                if (e.FrameIndex + DeathLeadInFrames + WipeOutFrames < _cursor) target = e.FrameIndex;
            }
            else if (e.FrameIndex > _cursor + DeathLeadInFrames)
            {
                target = e.FrameIndex;
                break;
            }
        }
        if (target < 0) return;
        Audio.Play("event:/ui/main/rollover_down");
        // SeekTo clamps a target below zero to the first frame.
        SeekTo(target - DeathLeadInFrames);
    }

    /// <summary>
    /// Pauses playback before opening.
    /// </summary>
    internal static void OpenGhostPanel(Level level)
    {
        _paused = true;
        GhostPanel.Open(level);
    }

    internal static void OpenPicker(Level level)
    {
        _paused = true;
        // Tagged to run while paused and draw on the HUD.
        TextMenu menu = new DarkTextMenu
        {
            Tag = Tags.HUD | Tags.PauseUpdate,
            Position = new Vector2(Engine.Width / 2f, Engine.Height / 2f),
        };
        menu.Add(new TextMenu.Header("Rooms"));

        // With a match opponent loaded, each row shows both players' room splits instead of the
        // arrival time.
        GhostStream opponent = MatchOpponent();
        Dictionary<string, long> mine = null, theirs = null;
        if (opponent != null)
        {
            mine = FirstSplits(_file);
            theirs = FirstSplits(opponent.File);
            menu.Add(new TextMenu.SubHeader($"{ActiveLabel}  vs  {opponent.Label}"));
        }

        HashSet<string> added = new();
        // rows tracks the menu item index, starting past the header and the subheader when
        // present, so current can become the selection.
        int position = 0, rows = opponent != null ? 1 : 0, current = -1;
        RoomBlock previous = null;
        for (int i = 0; i < _file.Rooms.Count; i++)
        {
            RoomBlock b = _file.Rooms[i];
            if (b.PlayerFrames.Count == 0) continue;
            RoomBlock prev = previous;
            previous = b;
            // Each room is listed once, at its first visit; previous still advances over every
            // non-empty block.
            if (!added.Add(b.RoomName)) continue;
            position++;
            // Arrival time is the last frame of the block before the room's first visit, or the
            // block's own first frame for the first room.
            uint roomArrivalMs = prev == null
                ? b.PlayerFrames[0].SessionTimeMs
                : prev.PlayerFrames[^1].SessionTimeMs;
            string cumulative = TimeFormat.Run(roomArrivalMs);
            string shown = MapNames.RoomName(b.RoomName, _file.MapSID);
            if (b.Skipped) shown += "  (skipped)";
            // Captured per row, so a press seeks to this room's first visit.
            int blockIdx = i;
            TextMenu.Item row;
            if (mine != null && theirs != null)
            {
                long? a = mine.TryGetValue(b.RoomName, out long mineMs) ? mineMs : null;
                long? o = theirs.TryGetValue(b.RoomName, out long theirMs) ? theirMs : null;
                var (winCell, oppCell, winTint, oppTint) =
                    OuiRankedJournal.SplitCells(a, o, Color.White, Color.LightGreen);
                row = new RoomPickerButton(winCell, $"{position,2}.  {shown}", oppCell, winTint, oppTint);
            }
            else
            {
                row = new RoomPickerButton($"{position,2}.  {shown}", cumulative);
            }
            menu.Add(row.Pressed(() =>
            {
                ClosePicker(level);
                SeekTo(_file.Rooms[blockIdx].StartFrame);
                _paused = false;
            }));
            rows++;
            if (b.RoomName == level.Session.Level) current = rows;
        }
        // Escape and cancel both close the picker with the back sound.
        menu.OnESC = menu.OnCancel = () =>
        {
            Audio.Play("event:/ui/main/button_back");
            ClosePicker(level);
        };
        _picker = menu;
        level.Add(menu);
        if (current >= 0) menu.Selection = current;
        Audio.Play("event:/ui/main/button_select");
    }

    /// <summary>
    /// Marks the modal closed so the closing key press does not pause right away.
    /// </summary>
    private static void ClosePicker(Level level)
    {
        _picker?.RemoveSelf();
        _picker = null;
        MarkModalClosed();
    }

    /// <summary>The first loaded ghost that belongs to another participant of the watched run's match.</summary>
    private static GhostStream MatchOpponent()
    {
        if (_file == null) return null;
        foreach (GhostStream g in _ghosts)
        {
            // Ghosts of the same player are skipped; the first ghost listed among the watched
            // run's participants wins.
            if (g.File.PlayerId == _file.PlayerId) continue;
            if (_file.Participants.Exists(p => p.PlayerId == g.File.PlayerId)) return g;
        }
        return null;
    }

    /// <summary>
    /// Session time at which the run first left each room. The last room only counts when the run was
    /// completed.
    /// </summary>
    private static Dictionary<string, long> FirstSplits(ReplayFile file)
    {
        Dictionary<string, long> splits = new();
        HashSet<string> seen = new();
        RoomBlock last = null;
        foreach (RoomBlock block in file.Rooms)
        {
            if (block.PlayerFrames.Count == 0) continue;
            // A room's split is the last frame of the block just before a new room first appears,
            // and TryAdd keeps the earliest. Example for a completed run A, B, C: A and B get
            // their blocks' last frames in the loop, and C is added after it.
            if (seen.Add(block.RoomName) && last != null)
                splits.TryAdd(last.RoomName, last.PlayerFrames[^1].SessionTimeMs);
            last = block;
        }
        if (last != null && file.Completed)
            splits.TryAdd(last.RoomName, last.PlayerFrames[^1].SessionTimeMs);
        return splits;
    }

    /// <summary>
    /// Frees the scene from everything replay-owned so the room reloads around a real player, leaving the
    /// timeline where it is for a later resume.
    /// </summary>
    internal static void EnterPractice(Level level)
    {
        if (_file == null) return;
        // During a transition the request waits in _practicePending for HandleInput.
        if (level.Transitioning) { _practicePending = true; return; }
        _practicePending = false;
        _practice = true;
        StopCassetteSong();
        StopAllSfx();
        Audio.PauseGameplaySfx = false;
        HeartCollectAbrort.Abort(level, true);
        _paused = true;

        ScreenState.Reset(level);

        Vector2 pos = _puppet?.Position ?? new Vector2(_lastPf.X, _lastPf.Y);
        // Replay-owned references are dropped; the entities themselves go with the unload below.
        _bound.Clear();
        _puppet = null;
        _parked = null;
        _oldRoomEntities.Clear();
        _oldRoomCameraPrevSet = false;

        _pendingSameRoomCut = false;
        Logger.Log(LogLevel.Debug, "CelesteRanked", $"[Player] Practice mode. Room {level.Session.Level} from ({pos.X:F0},{pos.Y:F0})");
        // At end of frame the room is unloaded and reloaded with a respawn intro at the spawn
        // point nearest the puppet, so the level spawns a real player there; OnRoomLoad then only
        // restores the HUD.
        level.OnEndOfFrame += () =>
        {
            if (_file == null) return;
            ForgetPlayerTriggers(level);
            level.UnloadLevel();
            level.Session.RespawnPoint = level.Session.GetSpawnPoint(pos);
            // Pause is unlocked so the game's pause menu works in practice.
            level.PauseLock = false;
            level.Paused = false;
            level.LoadLevel(Player.IntroTypes.Respawn);
        };
    }

    /// <summary>
    /// The practice key returns to the replay, and the debug map key opens the map editor for this
    /// area.
    /// </summary>
    private static void HandlePracticeInput(Level level)
    {
        HandleDebugToolInput();

        if (RankedKeys.PlayFromHere.Pressed) ReturnToReplay(level);
        if (RankedKeys.DebugMap.Pressed)
            Engine.Scene = new Editor.MapEditor(level.Session.Area, false);
    }

    public static void ReturnToReplay(Level level)
    {
        if (_file == null) return;
        string curRoom = level.Session.Level;
        int best = -1, bestDist = int.MaxValue;
        // Picks the block of the current room with player frames closest by index to the block
        // practice started from; when the room is not in the recording, playback resumes at the
        // old block.
        for (int i = 0; i < _file.Rooms.Count; i++)
        {
            if (_file.Rooms[i].RoomName != curRoom || _file.Rooms[i].PlayerFrames.Count == 0) continue;
            int d = Math.Abs(i - _blockIndex);
            if (d >= bestDist) continue;
            bestDist = d;
            best = i;
        }
        bool sameRoom = best >= 0;
        if (best < 0) best = _blockIndex;
        Logger.Log(LogLevel.Debug, "CelesteRanked", $"[Player] Practice -> replay at {best} ({_file.Rooms[best].RoomName})");
        _practice = false;
        _paused = false;
        StopAllSfx();
        HeartCollectAbrort.Abort(level, true);
        _finished = false;
        _blockIndex = best;
        _cursor = _file.Rooms[best].StartFrame;
        // A post-bind target makes CutRoom unload instead of transitioning and land without a
        // wipe; as it equals the start frame, Bind only repositions the event pointers.
        _postBindSeekTarget = _file.Rooms[best].StartFrame;
        QueueRoomCut(level, _file.Rooms[best], sameRoom: sameRoom);
    }

    /// <summary>
    /// Only sets the target for the next Bind, at the room's first visit with frames; an unknown
    /// room leaves it unchanged.
    /// </summary>
    public static void SeekToRoomOnNextBind(string roomName)
    {
        if (_file == null) return;
        for (int i = 0; i < _file.Rooms.Count; i++)
            if (_file.Rooms[i].RoomName == roomName && _file.Rooms[i].PlayerFrames.Count > 0)
            {
                _postBindSeekTarget = _file.Rooms[i].StartFrame;
                return;
            }
    }

    public static void SeekTo(long target)
    {
        // Ignored while a room binds.
        if (_file == null || _bindPending) return;
        uint total = TotalFrames;
        if (total == 0) return;
        // Example with 5300 frames: a target of -40 becomes 0 and 9000 becomes 5299.
        uint clamped = (uint)Math.Clamp(target, 0, total - 1);
        if (clamped == _cursor) return;
        Level level = Engine.Scene as Level;
        if (level == null) return;
        int newBlockIndex = FindBlockIndex(clamped);
        if (newBlockIndex < 0) return;
        StopAllSfx();
        HeartCollectAbrort.Abort(level, true);
        _finished = false;
        _wipeOutAtFrame = -1;

        // A target in another block moves the cursor to that block's start and cuts there; Bind
        // finishes the seek.
        if (newBlockIndex != _blockIndex)
        {
            RoomBlock targetBlock = _file.Rooms[newBlockIndex];
            bool sameRoom = _file.Rooms[newBlockIndex].RoomName == _file.Rooms[_blockIndex].RoomName;
            _blockIndex = newBlockIndex;
            _cursor = _file.Rooms[newBlockIndex].StartFrame;
            _postBindSeekTarget = (long)clamped;
            QueueRoomCut(level, targetBlock, sameRoom, now: _inFrameEnd);
            return;
        }

        // Within the block, forward seeks replay entity frames from the cursor and backward ones
        // from the nearest keyframe.
        RoomBlock block = _file.Rooms[newBlockIndex];
        // Seeking back within the block only needs a rebuild when a bound entity has left the scene.
        if (clamped < _cursor && LostBoundEntity(level))
        {
            // The room reloads to bring back the lost entity, and Bind then rolls to the target.
            _cursor = block.StartFrame;
            _postBindSeekTarget = clamped;
            QueueRoomCut(level, block, sameRoom: true, now: _inFrameEnd);
        }
        else if (clamped > _cursor)
            RollForward(level, block, clamped);
        else
            RollFromKeyframe(level, block, clamped);
        // The pointers jump past everything at or before the new cursor, so frames passed over
        // fire nothing.
        RepositionEventPointers();
    }

    /// <summary>
    /// True when any bound entity is no longer in the level.
    /// </summary>
    private static bool LostBoundEntity(Level level)
    {
        foreach (Binding b in _bound.Values)
            if (!ReferenceEquals(b.Entity.Scene, level)) return true;
        return false;
    }

    /// <summary>
    /// The same scan as FindFrameInFile on the primary file; -1 means the frame lies in no block.
    /// </summary>
    private static int FindBlockIndex(uint frame)
    {
        for (int i = 0; i < _file.Rooms.Count; i++)
        {
            RoomBlock b = _file.Rooms[i];
            if (frame >= b.StartFrame && frame < b.StartFrame + b.PlayerFrames.Count) return i;
        }
        return -1;
    }

    // --- Seek ---

    private static void RollForward(Level level, RoomBlock block, uint target)
    {
        // Intermediate frames only replay spawns and entity frames; the player frame, screen state
        // and cursor-dependent effects are applied once at the target with animate false.
        _seeking = true;
        for (uint f = _cursor + 1; f < target; f++)
        {
            ProcessPendingSpawns(level, f);
            int local = (int)(f - block.StartFrame);
            if (local < block.EntityFrames.Count)
                foreach (EntityFrame ef in block.EntityFrames[local]) ApplyEntityFrame(ef);
        }
        _cursor = target;
        ApplyDataFrame(level, block, (int)(target - block.StartFrame), animate: false);
        _seeking = false;
        // Entities whose spawn is still ahead are hidden, and hair is snapped so it does not trail
        // from the old position.
        HideNotYetSpawned(target);
        _puppet?.SnapHair();
    }

    private static void RollFromKeyframe(Level level, RoomBlock block, uint target)
    {
        _seeking = true;
        // The latest keyframe at or before the target is used; the loop stops at the first later
        // one, so keyframes are expected in ascending order. Without one, replay starts from the
        // block start.
        Keyframe startKf = null;
        foreach (Keyframe kf in block.Keyframes)
        {
            if (kf.FrameIndex > target) break;
            startKf = kf;
        }

        uint restartFrom = block.StartFrame;
        if (startKf != null)
        {
            foreach (EntityFrame ef in startKf.Entities) ApplyEntityFrame(ef);
            restartFrom = startKf.FrameIndex;
        }

        // Pending spawns are walked again from the start; ids already bound are skipped, so
        // nothing is spawned twice.
        _pendingSpawnIdx = 0;
        for (uint f = restartFrom + 1; f < target; f++)
        {
            ProcessPendingSpawns(level, f);
            int local = (int)(f - block.StartFrame);
            if (local < block.EntityFrames.Count)
                foreach (EntityFrame ef in block.EntityFrames[local]) ApplyEntityFrame(ef);
        }

        _cursor = target;
        ApplyDataFrame(level, block, (int)(target - block.StartFrame), animate: false);
        _seeking = false;
        HideNotYetSpawned(target);
        _puppet?.SnapHair();
    }
    /// <summary>Hides bound entities whose recorded spawn lies after the seek target.</summary>
    private static void HideNotYetSpawned(uint target)
    {
        foreach (Binding b in _bound.Values)
            if (b.SpawnFrame > target) b.Entity.Visible = false;
    }

    private static void RepositionEventPointers()
    {
        if (_file == null) return;
        // Sound, trail, dust, ring and slash pointers skip every event up to the cursor without
        // firing it.
        _sfxIdx = 0; while (_sfxIdx < _file.Sfx.Count && _file.Sfx[_sfxIdx].FrameIndex <= _cursor) _sfxIdx++;
        _trailIdx = 0; while (_trailIdx < _file.Trails.Count && _file.Trails[_trailIdx].FrameIndex <= _cursor) _trailIdx++;
        _dustIdx = 0; while (_dustIdx < _file.Dust.Count && _file.Dust[_dustIdx].FrameIndex <= _cursor) _dustIdx++;
        _speedRingIdx = 0; while (_speedRingIdx < _file.SpeedRings.Count && _file.SpeedRings[_speedRingIdx].FrameIndex <= _cursor) _speedRingIdx++;
        _slashFxIdx = 0; while (_slashFxIdx < _file.SlashFx.Count && _file.SlashFx[_slashFxIdx].FrameIndex <= _cursor) _slashFxIdx++;

        // For music only the latest event up to the cursor is applied, since each one sets the
        // full music, progress and ambience state.
        _musicIdx = 0;
        int musicApply = -1;
        while (_musicIdx < _file.Music.Count && _file.Music[_musicIdx].FrameIndex <= _cursor) musicApply = _musicIdx++;
        if (musicApply >= 0 && Engine.Scene is Level mLvl) ApplyMusicEvent(mLvl, _file.Music[musicApply]);

        // Core mode also uses only its latest event, while session-state events are all reapplied
        // in order, as each adds or removes a single key, id or flag.
        _coreModeIdx = 0;
        int coreApply = -1;
        while (_coreModeIdx < _file.CoreModes.Count && _file.CoreModes[_coreModeIdx].FrameIndex <= _cursor) coreApply = _coreModeIdx++;
        _sessionStateIdx = 0;
        if (Engine.Scene is Level stateLvl)
        {
            if (coreApply >= 0) ApplyCoreModeEvent(stateLvl, _file.CoreModes[coreApply]);
            while (_sessionStateIdx < _file.SessionState.Count && _file.SessionState[_sessionStateIdx].FrameIndex <= _cursor)
                ApplySessionStateEvent(stateLvl, _file.SessionState[_sessionStateIdx++]);
        }
    }

    /// <summary>
    /// Sets both the session's and the level's core mode, then pushes it onto the bounce blocks.
    /// </summary>
    private static void ApplyCoreModeEvent(Level level, in CoreModeEvent c)
    {
        Session.CoreModes mode = (Session.CoreModes)c.Mode;
        level.Session.CoreMode = mode;
        level.CoreMode = mode;
        ApplyDeferredCoreMode(level, mode);
    }

    /// <summary>
    /// Bounce blocks only take a core mode change when they next get the chance, so the recorded mode is
    /// pushed onto every one of them directly.
    /// </summary>
    private static void ApplyDeferredCoreMode(Level level, Session.CoreModes mode)
    {
        bool ice = mode == Session.CoreModes.Cold;
        foreach (BounceBlock b in level.Entities.FindAll<BounceBlock>())
        {
            b.iceModeNext = ice;
            // The sprite is toggled only on an actual change, so a repeated event does not flip it
            // back.
            if (b.iceMode != ice) { b.iceMode = ice; b.ToggleSprite(); }
        }
    }

    /// <summary>
    /// Kind 2 sets or clears a flag, kind 0 adds or removes a key id, and kind 1 a do-not-load id;
    /// other kinds are ignored. A newly added key brings every Key entity to the front depth.
    /// </summary>
    private static void ApplySessionStateEvent(Level level, in SessionStateEvent s)
    {
        Session session = level.Session;
        bool added = s.Added != 0;
        switch (s.Kind)
        {
            case 2:
                session.SetFlag(s.Value, added);
                break;
            case 0:
                ToggleEntityId(session.Keys, s.Value, added);
                if (added)
                    foreach (Key key in level.Entities.FindAll<Key>()) key.Depth = -1000000;
                break;
            case 1:
                ToggleEntityId(session.DoNotLoad, s.Value, added);
                break;
        }
    }

    /// <summary>
    /// Uses the same last-colon split as ToEntityIds; a malformed string changes nothing.
    /// </summary>
    private static void ToggleEntityId(HashSet<EntityID> set, string raw, bool added)
    {
        int colon = raw.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(raw[(colon + 1)..], out int id)) return;
        var entity = new EntityID(raw[..colon], id);
        if (added) set.Add(entity);
        else set.Remove(entity);
    }

    /// <summary>Sets the session's music and ambience to the recorded event and applies them.</summary>
    private static void ApplyMusicEvent(Level level, in MusicEvent m)
    {
        // Music and ambience share the sound name table; an index past its end means no event.
        string musicPath = m.MusicIndex < _file.SfxNames.Count ? _file.SfxNames[m.MusicIndex] : "";
        string ambiencePath = m.AmbienceIndex < _file.SfxNames.Count ? _file.SfxNames[m.AmbienceIndex] : "";

        AudioState audio = level.Session.Audio;
        audio.Music.Event = musicPath.Length > 0 ? musicPath : null;
        audio.Music.Progress = (int)m.Progress;
        audio.Ambience.Event = ambiencePath.Length > 0 ? ambiencePath : null;
        audio.Apply();
    }

    /// <summary>
    /// Finds the spikes array field and the nested SpikeInfo members by reflection and caches the
    /// result per type, including null when the array or Triggered field is missing, so such types
    /// are looked up once and then skipped. Lerp, TextureRotation and PlayerCheck may each be null
    /// and are then left unused.
    /// </summary>
    private static SpikeFields SpikeFieldsFor(Type type)
    {
        if (_spikeFields.TryGetValue(type, out SpikeFields cached)) return cached;
        Type info = type.GetNestedType("SpikeInfo", BindingFlags.NonPublic);
        FieldInfo spikes = type.GetField("spikes", BindingFlags.Instance | BindingFlags.NonPublic);
        FieldInfo triggered = info?.GetField("Triggered", BindingFlags.Instance | BindingFlags.Public);
        FieldInfo lerp = info?.GetField("Lerp", BindingFlags.Instance | BindingFlags.Public);
        SpikeFields fields = spikes == null || triggered == null ? null : new SpikeFields
        {
            Spikes = spikes,
            Triggered = triggered,
            Lerp = lerp,
            TextureRotation = info.GetField("TextureRotation", BindingFlags.Instance | BindingFlags.Public),
            PlayerCheck = type.GetMethod("PlayerCheck", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int) }, null),
        };
        _spikeFields[type] = fields;
        return fields;
    }

    /// <summary>
    /// Calls the type's PlayerCheck for the segment with the parked player collidable for that call
    /// only; a missing method, a parked player outside the scene or an exception all count as not
    /// on the spike.
    /// </summary>
    private static bool PlayerOnSpike(SpikeFields fields, Entity entity, byte segment)
    {
        if (fields.PlayerCheck == null || _parked == null || _parked.Scene == null) return false;
        bool wasCollidable = _parked.Collidable;
        _parked.Collidable = true;
        try { return fields.PlayerCheck.Invoke(entity, new object[] { (int)segment }) is true; }
        catch { return false; }
        finally { _parked.Collidable = wasCollidable; }
    }

    /// <summary>
    /// Drives each recorded spike segment's trigger animation off the recording: it grows after the trigger
    /// delay and, for spikes that wait on the player, retracts once the parked player is no longer on it.
    /// </summary>
    private static void ApplySpikeSegments(uint absoluteFrame)
    {
        foreach (Binding b in _bound.Values)
        {
            if (b.SpikeTriggerFrames == null || b.SpikeTriggerFrames.Count == 0) continue;
            SpikeFields fields = SpikeFieldsFor(b.Entity.GetType());
            if (fields == null || fields.Spikes.GetValue(b.Entity) is not Array spikes) continue;
            foreach ((byte segment, uint triggerFrame) in b.SpikeTriggerFrames)
            {
                // Segments out of range or not yet triggered are skipped.
                if (segment >= spikes.Length || absoluteFrame < triggerFrame) continue;
                float elapsed = (absoluteFrame - triggerFrame) / 60f;
                float lerp = 0f;
                // Example for a segment triggered at 1000: from frame 1024, 0.4 seconds later, the
                // first frame with the parked player off it is stored as the release, and lerp
                // then rises by 8/60 per frame, reaching 1 about 7.5 frames later. Rotation grows
                // by 1.2 per second from the trigger.
                if (b.SpikeReleaseFrames != null)
                {
                    if (!b.SpikeReleaseFrames.TryGetValue(segment, out uint release) && elapsed >= SpikeDelaySeconds
                        && !PlayerOnSpike(fields, b.Entity, segment))
                        b.SpikeReleaseFrames[segment] = absoluteFrame;
                    if (b.SpikeReleaseFrames.TryGetValue(segment, out release))
                        lerp = Math.Clamp((absoluteFrame - release) / 60f * SpikeLerpPerSecond, 0f, 1f);
                }
                else
                    lerp = Math.Clamp((elapsed - SpikeDelaySeconds) * SpikeLerpPerSecond, 0f, 1f);
                float rotation = elapsed * SpikeRotationPerSecond;
                object spike = spikes.GetValue((int)segment);
                // Array.GetValue boxes a value-type element, so the changed copy is written back
                // with SetValue.
                fields.Triggered.SetValue(spike, true);
                fields.Lerp?.SetValue(spike, lerp);
                fields.TextureRotation?.SetValue(spike, rotation);
                spikes.SetValue(spike, (int)segment);
            }
        }
    }

    private static HashSet<ushort> ComputeDynamicIds(RoomBlock block)
    {
        HashSet<ushort> dynamicIds = new();
        // An id turns dynamic on any frame where it is invisible, or where, against its last
        // unchanged frame, it moved, lost a graphics component, flipped flag bit 2, switched
        // between two valid animations, or changed tint. A component turning on alone does not
        // count. Ids that never change stay static and are left as the map placed them.
        Dictionary<ushort, EntityFrame> baseline = new();
        foreach (var frameEntities in block.EntityFrames)
            foreach (EntityFrame ef in frameEntities)
            {
                if (dynamicIds.Contains(ef.EntityId)) continue;
                if ((ef.Flags & 1) == 0) { dynamicIds.Add(ef.EntityId); continue; }
                if (baseline.TryGetValue(ef.EntityId, out EntityFrame prev))
                {
                    bool moved = ef.X != prev.X || ef.Y != prev.Y;
                    bool gfxChanged = (prev.GfxMask & ~ef.GfxMask) != 0;
                    bool visChanged = ((prev.Flags ^ ef.Flags) & 2) != 0;
                    bool animChanged = prev.AnimIndex != 65535 && ef.AnimIndex != 65535 && prev.AnimIndex != ef.AnimIndex;
                    bool tintChanged = prev.TintR != ef.TintR || prev.TintG != ef.TintG || prev.TintB != ef.TintB
                        || ((prev.Flags ^ ef.Flags) & EntityFrame.FlagHasTint) != 0;
                    if (moved || gfxChanged || visChanged || animChanged || tintChanged)
                    {
                        dynamicIds.Add(ef.EntityId);
                        continue;
                    }
                }
                baseline[ef.EntityId] = ef;
            }
        return dynamicIds;
    }

    // --- Entities spawned mid-room ---

    private static uint DeathSfxFrameFrom(uint frame)
    {
        // Scans the whole sound list in order for the first death sound at or after the frame;
        // uint.MaxValue when there is none.
        foreach (SfxEvent sfx in _file.Sfx)
        {
            if (sfx.FrameIndex < frame) continue;
            if (sfx.SfxIndex >= _file.SfxNames.Count) continue;
            if (IsDeathSfx(_file.SfxNames[sfx.SfxIndex])) return sfx.FrameIndex;
        }
        return uint.MaxValue;
    }

    /// <summary>
    /// Spawn position of the latest dead body, the fallback position for a death burst.
    /// </summary>
    private static Vector2 _deathBodyPos;

    private static void SpawnDeadBody(Level level, EntityManifestEntry entry)
    {
        // A body already bound, as after a keyframe roll, is not spawned again, and nothing spawns
        // without a puppet to copy.
        if (_bound.ContainsKey(entry.EntityId)) return;
        if (_puppet == null) return;
        PlayerPuppet body = CreateActivePuppet(new Vector2(entry.SpawnX, entry.SpawnY), _puppetSpriteMode);
        body.CopyPoseFrom(_puppet);
        body.Depth = -1000000;
        // The body faces the way the last player frame faced.
        body.DeadBodyFacing = _lastPf.Facing != 0 ? 1 : -1;
        level.Add(body);

        uint spawn = entry.SpawnFrame;
        RoomBlock block = _file.Rooms[_blockIndex];
        uint blockEnd = block.StartFrame + (uint)block.PlayerFrames.Count;
        uint burst = DeathSfxFrameFrom(spawn);
        // Example: block ends at 1200, body at 1150, death sound at 1180, so the body steps from
        // 1150 to 1179 and FireSfx bursts it at 1180. With the next death sound at 1300 instead,
        // the burst happens now and the body never steps.
        if (burst >= blockEnd)
        {
            // No recorded death sound in this block: burst at the body's spawn so the death still reads
            // as one.
            if (!_seeking) SpawnDeathBurst(level, _deathBodyPos);
            burst = spawn;
        }
        _bound[entry.EntityId] = new Binding
        {
            Entity = body,
            Sprite = body.Sprite,
            SpawnFrame = spawn,
            ExtraHandler = (e, extra) => ((PlayerPuppet)e).DeadbodyScale = extra,
            // The body's own update isn't run here, so it is stepped explicitly between spawn and burst.
            Handler = (e, _, _, _) => ((PlayerPuppet)e).StepDeadBody(_cursor >= spawn && _cursor < burst)
        };
    }

    private static void ProcessPendingSpawns(Level level, uint absoluteFrame)
    {
        while (_pendingSpawnIdx < _pendingSpawns.Count &&
               _pendingSpawns[_pendingSpawnIdx].SpawnFrame <= absoluteFrame)
        {
            EntityManifestEntry entry = _pendingSpawns[_pendingSpawnIdx++];
            if (entry.TypeName == "Celeste.PlayerDeadBody")
            {
                // Hair colour and position are captured before the body spawns, for the burst that
                // follows.
                _deathHairColor = new Color(_lastPf.HairR, _lastPf.HairG, _lastPf.HairB);
                _deathBodyPos = new Vector2(entry.SpawnX, entry.SpawnY);
                SpawnDeadBody(level, entry);
                continue;
            }
            // Other types bind as a substitute spawn does in Bind, without any pairing against
            // live entities.
            if (_bound.ContainsKey(entry.EntityId)) continue;

            Entity spawned = TrySpawnSubstitute(level, entry);
            if (spawned != null)
            {
                bool selfDriven = EntityClassifier.IsSelfDriven(spawned, true);
                spawned.Active = selfDriven;
                spawned.Collidable = false;
                _bound[entry.EntityId] = new Binding
                {
                    Entity = spawned,
                    Sprite = EntityClassifier.GetSprite(spawned),
                    SpawnFrame = entry.SpawnFrame,
                    Handler = EntityHandlers.Get(spawned.GetType()),
                    ExtraHandler = EntityHandlers.GetExtra(spawned.GetType()),
                    SelfDriven = selfDriven
                };
            }
        }
    }

    private static void SpawnDeathBurst(Level level, Vector2 position)
    {
        Entity burst = new(position) { Depth = -1000000 };
        DeathEffect fx = new(_deathHairColor, null) { OnEnd = burst.RemoveSelf };
        burst.Add(fx);
        level.Add(burst);
        // The wipe is scheduled 30 frames before the next block starts but no earlier than the
        // next frame. Example: cursor 950 with the next block at 1000 gives 970, and cursor 990
        // gives 991. On the last block no wipe is scheduled.
        if (_file == null || _blockIndex + 1 >= _file.Rooms.Count) return;
        uint nextBlockStart = _file.Rooms[_blockIndex + 1].StartFrame;
        _wipeOutAtFrame = Math.Max(_cursor + 1, nextBlockStart - WipeOutFrames);
    }

    /// <summary>
    /// Adds a full type name to the set TrySpawnSubstitute refuses.
    /// </summary>
    public static void BlacklistSubstituteType(string typeFullName) => UnsafeToReflectSpawn.Add(typeFullName);

    // Boss attacks are only spawned while the boss is in the scene, and are wired to it the way the boss's
    // own spawner would.
    private static Entity TrySpawnFinalBossAttack(Level level, string typeName, Vector2 pos)
    {
        FinalBoss boss = level.Tracker.GetEntity<FinalBoss>();
        if (boss == null) return null;
        Entity spawned = TrySpawnByReflection(typeName, pos);
        if (spawned == null) return null;
        // A beam is tied to the boss, given the charge, follow and active timers set here, and
        // starts its charge animation; a shot only needs the boss.
        if (spawned is FinalBossBeam beam)
        {
            beam.boss = boss;
            beam.chargeTimer = 1.4f;
            beam.followTimer = 0.9f;
            beam.activeTimer = 0.12f;
            beam.beamSprite.Play("charge");
        }
        else if (spawned is FinalBossShot shot)
        {
            shot.boss = boss;
        }
        return spawned;
    }

    private static Entity TrySpawnSubstitute(Level level, EntityManifestEntry entry)
    {
        // Blacklisted types are never created.
        if (UnsafeToReflectSpawn.Contains(entry.TypeName)) return null;
        Vector2 pos = new(entry.SpawnX, entry.SpawnY);
        // A few types use their own constructors, a key gets an id built from its type name and
        // recorded entity id, and everything else goes through reflection; a successful spawn is
        // added to the level.
        Entity spawned = entry.TypeName switch
        {
            "Celeste.Glider" => new Glider(pos, false, false),
            "Celeste.TheoCrystal" => new TheoCrystal(pos),
            "Celeste.Key" => new Key(pos, new EntityID(entry.TypeName, (int)entry.EntityId), null),
            "Celeste.BadelineOldsite" => new BadelineOldsite(pos, 0),
            "Celeste.FinalBossBeam" or "Celeste.FinalBossShot" =>
                TrySpawnFinalBossAttack(level, entry.TypeName, pos),
            _ => TrySpawnByReflection(entry.TypeName, pos),
        };
        if (spawned != null)
            level.Add(spawned);
        return spawned;
    }

    private static Entity TrySpawnByReflection(string typeName, Vector2 pos)
    {
        // The type is looked up in the game's assembly first, then in every loaded assembly, and
        // the result is cached even when null.
        if (!_typeCache.TryGetValue(typeName, out Type type))
        {
            type = typeof(Player).Assembly.GetType(typeName);
            if (type == null)
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = a.GetType(typeName);
                    if (type != null) break;
                }
            _typeCache[typeName] = type;
        }
        if (type == null || !typeof(Entity).IsAssignableFrom(type)) return null;

        try
        {
            // A constructor taking only a position is preferred, then a parameterless one with the
            // position set afterwards; neither, or a throwing constructor, gives null.
            if (type.GetConstructor(new[] { typeof(Vector2) }) != null)
                return (Entity)Activator.CreateInstance(type, pos);
            if (type.GetConstructor(Type.EmptyTypes) != null)
            {
                Entity e = (Entity)Activator.CreateInstance(type);
                if (e != null) e.Position = pos;
                return e;
            }
        }
        catch (Exception ex)
        {
            Logger.Log(LogLevel.Debug, "CelesteRanked", $"[Player] Substitute spawn failed for {typeName}: {ex.GetType().Name}");
        }
        return null;
    }
}
