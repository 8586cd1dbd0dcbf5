/*
 * Records a play session into a ReplayFile through static hooks that share one set of static
 * state. StartRecording resets that state, fills the file header and opens the first room block
 * through OnRoomLoad. Each later room load flushes the open block into the file and starts a fresh
 * entity id space. OnFrameEnd runs once per frame: it appends change-only streams (music, core
 * mode, session sets, hair style, spike triggers) and per-frame player, screen and sparse entity
 * data, then advances the absolute frame counter that stamps every event. The other On* hooks
 * append directly while recording, and StopRecording flushes the last block and returns the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.Replay.Recording;

public static class ReplayRecorder
{
    /// <summary>
    /// Cap on recorded frames. OnFrameEnd and OnRoomLoad stop adding data once _absoluteFrame
    /// reaches it. StopRecording converts frames to seconds at 60 per second, so the cap is 216000
    /// / 60 = 3600 seconds of play.
    /// </summary>
    internal const int MaxFrames = 216000;

    /// <summary>
    /// File being built. It is null whenever no recording is in progress, and every public hook
    /// checks that before writing.
    /// </summary>
    private static ReplayFile? _file;
    /// <summary>
    /// Room block that receives per-frame data. FlushCurrentRoom moves it into _file.Rooms, and
    /// each room load replaces it.
    /// </summary>
    private static RoomBlock? _currentRoom;
    private static Level? _level;
    /// <summary>
    /// Frame count since StartRecording, stamped on every event and block. It keeps counting across
    /// rooms and only advances at the end of OnFrameEnd, so all events raised during one frame
    /// share the same index.
    /// </summary>
    private static uint _absoluteFrame;
    private static bool _recording;
    /// <summary>
    /// Next id for a tracked entity. It resets to 0 on each room load, so ids are only unique
    /// within one room block.
    /// </summary>
    private static ushort _nextEntityId;

    /// <summary>GUID of the recording currently in progress, or "" when none.</summary>
    public static string CurrentRecordingId => _file?.RecordingId ?? "";

    /// <summary>
    /// Pairs a room-local id with its entity and a cached sprite. CaptureEntity fetches the sprite
    /// again when it is null or now belongs to another entity.
    /// </summary>
    private sealed class TrackedEntity
    {
        public ushort Id;
        public Monocle.Entity Entity = null!;
        public Monocle.Sprite? Sprite;      // null once the sprite component has gone
    }

    /// <summary>
    /// Maps live entities to their records. It is cleared on room load and by Reset, and entries
    /// are removed once an entity leaves the level.
    /// </summary>
    private static readonly Dictionary<Monocle.Entity, TrackedEntity> _tracked = new();
    /// <summary>
    /// Entities the classifier turned down. Remembering them means ShouldRecord is asked at most
    /// once per entity per room.
    /// </summary>
    private static readonly HashSet<Monocle.Entity> _rejected = new();
    /// <summary>
    /// Starts as a one-character NUL string rather than empty. The first CaptureMusicState call
    /// then sees a change even when no music is set and writes an initial MusicEvent; the ambience
    /// value and the -1 progress work the same way.
    /// </summary>
    private static string _lastMusic = "\0";
    private static string _lastAmbience = "\0";
    private static int _lastMusicProgress = -1;

    /// <summary>Last captured state per entity, used to emit only what changed each frame.</summary>
    private static readonly Dictionary<ushort, EntityFrame> _lastEntityState = new();
    /// <summary>
    /// Scratch list reused each frame by TrackSpawnsAndDespawns, because entries cannot be removed
    /// from _tracked while it is being enumerated.
    /// </summary>
    private static readonly List<Monocle.Entity> _despawned = new();
    /// <summary>
    /// Last Level.RawTimeActive seen by CaptureScreen. The -1 start makes the first frame count as
    /// not stale.
    /// </summary>
    private static float _lastRawTimeActive = -1f;

    /// <summary>Reflected access to a spike entity's segment array and each segment's
    /// <c>Triggered</c> field.</summary>
    private sealed class SpikeAccess
    {
        public System.Reflection.FieldInfo Spikes = null!;
        public System.Reflection.FieldInfo Triggered = null!;
    }
    /// <summary>
    /// Reflection results cached per entity type, including null for types without the fields. A
    /// type is therefore inspected at most once, since neither Reset nor a room load clears this
    /// cache.
    /// </summary>
    private static readonly Dictionary<Type, SpikeAccess?> _spikeAccess = new();
    /// <summary>Per-entity set of segments already recorded as triggered (index 0–255), so each
    /// segment is only recorded the first time.</summary>
    private static readonly Dictionary<ushort, HashSet<byte>> _triggeredSpikeSegments = new();

    /// <summary>
    /// Looks for a non-public instance field named spikes and a public Triggered field on the
    /// non-public nested type SpikeInfo. An accessor is built only when both are found. Otherwise
    /// null is cached and CaptureSpikeTriggers skips entities of that type.
    /// </summary>
    private static SpikeAccess? SpikeAccessFor(Type type)
    {
        if (_spikeAccess.TryGetValue(type, out var cached)) return cached;
        var spikes = type.GetField("spikes",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        var info = type.GetNestedType("SpikeInfo",
            System.Reflection.BindingFlags.NonPublic);
        var triggered = info?.GetField("Triggered",
            System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.Public);
        var access = spikes != null && triggered != null
            ? new SpikeAccess { Spikes = spikes, Triggered = triggered }
            : null;
        _spikeAccess[type] = access;
        return access;
    }
    /// <summary>
    /// Maps a live FMOD instance to the index of its SfxEvent in _file.Sfx, so OnSfxStop can write
    /// the stop frame. Entries are removed on stop and cleared by Reset.
    /// </summary>
    private static readonly Dictionary<FMOD.Studio.EventInstance, int> _activeSfxByInstance = new();

    /// <summary>
    /// The 255 start makes the first CaptureCoreMode call emit an event, unless the level's core
    /// mode also casts to 255.
    /// </summary>
    private static byte _lastCoreMode = 255;

    // Session keys, do-not-load entries and flags as of the last frame, diffed per frame.
    private static readonly HashSet<string> _lastKeys = new();
    private static readonly HashSet<string> _lastDoNotLoad = new();
    private static readonly HashSet<string> _lastFlags = new();

    private static string EntityIdKey(global::Celeste.EntityID id) => $"{id.Level}:{id.ID}";

    public static bool IsRecording => _recording;
    public static ReplayFile? CurrentFile => _file;

    /// <summary>Copies the generator's inputs onto the file when the seed matches the last
    /// generated map.</summary>
    private static void StampGenerationInputs(ReplayFile file, string? seed, global::Celeste.Session session)
    {
        // The generator keeps only its latest inputs. A seed mismatch, or an empty seed, leaves
        // every generation field on the file unset.
        var inputs = Generation.RankedMapGenerator.LastInputs;
        if (string.IsNullOrEmpty(seed) || inputs.Seed != seed) return;

        // The blueprint is only stored when a session exists; the version and generation fields
        // below are copied either way.
        if (session != null)
        {
            file.Blueprint = Generation.RandoLogic.BlueprintOf(
                global::Celeste.AreaData.Get(session.Area))?.ToBytes();
        }
        file.PoolVersion = inputs.Versions.Pool;
        file.ConfigVersion = inputs.Versions.Config;
        file.CodeVersion = inputs.Versions.Code;
        // Length, difficulty, dashes and strawberry settings are stored as their ToString text.
        file.GenLength = inputs.Length.ToString();
        file.GenDifficulty = inputs.Difficulty.ToString();
        file.GenDashes = inputs.Dashes.ToString();
        file.GenStrawberries = inputs.Strawberries.ToString();
        file.ExcludedMaps = inputs.ExcludedMaps;
    }

    /// <summary>What got played and by whom: tier, sub-tier and participants, taken from the
    /// lobby when in one, otherwise from the match.</summary>
    private static void CaptureContext(ReplayFile file)
    {
        // Lobby data wins: when InLobby is true the match is not consulted at all, and every lobby
        // participant is added in lobby order.
        var match = CelesteRankedModule.Match;
        var lobby = CelesteRankedModule.Lobby;
        if (lobby is { InLobby: true })
        {
            file.Tier = lobby.CurrentMapTier ?? "";
            file.SubTier = lobby.CurrentMapSubTier ?? "";
            foreach (var p in lobby.Participants)
                file.Participants.Add(new ReplayParticipant { PlayerId = p.PlayerId, Username = p.Username });
            return;
        }

        // With neither an active lobby nor a match, tier, sub-tier and participants keep whatever
        // values ReplayFile starts with.
        if (match == null) return;
        file.Tier = match.MatchPreset?.Tier ?? "";
        file.SubTier = match.MatchPreset?.SubTier ?? "";
        // Each side of the match is added only when its id is known, and the id is used as the
        // username when the name is null.
        if (match.PlayerId != null)
            file.Participants.Add(new ReplayParticipant { PlayerId = match.PlayerId, Username = match.PlayerName ?? match.PlayerId });
        if (match.OpponentId != null)
            file.Participants.Add(new ReplayParticipant { PlayerId = match.OpponentId, Username = match.OpponentName ?? match.OpponentId });
    }

    /// <param name="recordingId">GUID used as the RecordingId. If empty, falls back to fileName for backward compat.</param>
    public static void StartRecording(Level level, string playerId, string playerName, string recordingId = "", string mapCode = "", string seed = "")
    {
        // Session is read with null checks below. When it is null, the header gets empty strings,
        // Normal mode and a from-beginning start.
        var session = level.Session;
        // A running recording is discarded, not saved, because Reset drops its file before the new
        // one is created.
        if (_recording) Logger.Log(LogLevel.Warn, "CelesteRanked", "[Replay] Recording started while another was running, dropping old one");

        Reset();
        _file = new ReplayFile
        {
            PlayerId = playerId,
            ReplayName = playerName,
            RecordingId = recordingId,
            MapSID = session?.Area.SID ?? "",
            MapMode = (byte)(session?.Area.Mode ?? global::Celeste.AreaMode.Normal),
            MapCode = mapCode,
            Seed = seed,
            StartRoom = session?.Level ?? "",
            StartedFromBeginning = session?.StartedFromBeginning ?? true,
            RecordedAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        };
        // The session is passed with the null-forgiving operator; StampGenerationInputs checks it
        // before the blueprint lookup.
        StampGenerationInputs(_file, seed, session!);
        CaptureContext(_file);
        // Every Everest module with metadata is listed as a dependency, whether or not the map
        // uses it.
        foreach (var mod in Everest.Modules)
        {
            if (mod.Metadata == null) continue;
            _file.Dependencies.Add(new ModDependency
            {
                Name = mod.Metadata.Name,
                Version = Mods.InstalledMods.ReplayVersionOf(mod),
            });
        }

        // Maps whose SID starts with ranked/ skip this lookup. For other maps, the mod that
        // provides the map is added to RequiredMods, with 0.0.0 as its version when none is known.
        if (!_file.MapSID.StartsWith("ranked/"))
        {
            var modName = Mods.ScanInstalledMods.Find(_file.MapSID)?.ModName;
            // Maps without an owning mod name are not recorded as a requirement.
            if (!string.IsNullOrEmpty(modName))
                _file.RequiredMods.Add(new ModDependency
                {
                    Name = modName,
                    Version = Mods.ScanInstalledMods.InstalledVersion(modName) ?? "0.0.0",
                });
        }

        // Per-recording change trackers are reset here rather than in Reset. This way the first
        // frame of the new recording emits fresh music, core mode and session events.
        _absoluteFrame = 0;
        _nextEntityId = 0;
        _lastMusic = "\0";
        _lastAmbience = "\0";
        _lastMusicProgress = -1;
        _lastRawTimeActive = -1f;
        _lastCoreMode = 255;
        _lastKeys.Clear();
        _lastDoNotLoad.Clear();
        _lastFlags.Clear();
        PlayerRenderProbe.Reset();
        // The body that is already on screen has been seen; only a change of look is an event
        if (level.Tracker.GetEntity<global::Celeste.Player>()?.Sprite is { } sprite) PlayerRenderProbe.Seed(sprite);
        // Clearing the last hair style makes the first CaptureHairStyle call record the starting
        // look.
        _lastHairStyle = null;
        // _recording must be true before OnRoomLoad, which returns early otherwise. That call
        // opens the first room block and emits a RoomEnter event at frame 0.
        _recording = true;

        OnRoomLoad(level);
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Replay] Recording started: map={_file.MapSID} room={_file.StartRoom} " +
                 $"fromBeginning={_file.StartedFromBeginning} mods={_file.Dependencies.Count}");
    }

    /// <summary>
    /// Stops recording and returns the finished file, or null when nothing was being recorded.
    /// </summary>
    public static ReplayFile? StopRecording(bool completed = false)
    {
        // Calling this before any start, or again after a stop, returns null and changes nothing.
        if (!_recording || _file == null) return null;

        _recording = false;
        // The open room block is flushed with a RoomExit event stamped with the final frame count.
        FlushCurrentRoom(isExit: true);

        _file.Completed = completed;
        // Converts frames to seconds at 60 frames per second; for example, 90 frames give 1.5
        // seconds.
        _file.TotalTimeSeconds = _absoluteFrame / 60.0f;

        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Replay] Recording stopped: {_absoluteFrame} frames ({_file.TotalTimeSeconds:F1}s), " +
                 $"{_file.Rooms.Count} room-blocks, {_file.Sfx.Count} sfx, completed={completed}");

        // The file is kept in a local because Reset nulls _file; the caller receives the only
        // remaining reference held here.
        var file = _file;
        Reset();
        return file;
    }

    /// <summary>Flushes the current block and starts a new one for the loaded room.</summary>
    public static void OnRoomLoad(Level level)
    {
        if (!_recording || _file == null) return;
        // Once the frame cap is reached, room loads are ignored. The open block stays in place
        // until StopRecording flushes it.
        if (_absoluteFrame >= MaxFrames) return; // past the recording cap

        // The previous block goes into the file without a RoomExit event; only StopRecording
        // writes RoomExit.
        FlushCurrentRoom(isExit: false);
        _level = level;

        string roomName = level.Session?.Level ?? "?";
        // Tracking is per room: the entity tables, ids, last-state cache and spike memory all
        // start empty. Entities carried across a transition therefore get new ids in the new
        // block.
        _tracked.Clear();
        _rejected.Clear();

        _nextEntityId = 0;
        _lastEntityState.Clear();
        _triggeredSpikeSegments.Clear();

        // The block index is the number of blocks already flushed, capped at 65535 so the ushort
        // cast cannot wrap. Below that cap it equals the block's position in _file.Rooms.
        ushort roomIdx = (ushort)Math.Min(ushort.MaxValue, _file.Rooms.Count);
        _currentRoom = new RoomBlock
        {
            RoomIndex = roomIdx,
            RoomName = roomName,
            StartFrame = _absoluteFrame,
            CoreMode = (byte)level.CoreMode,
            Skipped = Match.RoomSkip.IsSkipped(roomName),
        };

        // The block starts with a full snapshot of keys, do-not-load entries and flags.
        // CaptureSessionState separately records per-frame add and remove events against its own
        // last-frame sets.
        var session = level.Session;
        if (session != null)
        {
            foreach (var k in session.Keys) _currentRoom.Keys.Add($"{k.Level}:{k.ID}");
            foreach (var d in session.DoNotLoad) _currentRoom.DoNotLoad.Add($"{d.Level}:{d.ID}");
            _currentRoom.Flags.AddRange(session.Flags);
        }

        // Every entity already in the level goes through TrackEntity, which writes a manifest
        // entry with the current frame as its spawn frame.
        foreach (var entity in level.Entities)
            TrackEntity(entity);

        _file.Events.Add(new ReplayEvent
        {
            FrameIndex = _absoluteFrame,
            Type = ReplayEventType.RoomEnter,
            RoomIndex = roomIdx,
        });
    }

    /// <summary>Mark a recorded room-block as skipped after the fact. The current block is the
    /// typical target.</summary>
    public static void RecordRoomSkipped(string roomName)
    {
        // Matching is by room name, so every block with that name is marked, including earlier
        // visits to the same room.
        if (!_recording || _file == null) return;
        if (_currentRoom != null && _currentRoom.RoomName == roomName)
            _currentRoom.Skipped = true;
        // Also check already-flushed blocks.
        foreach (var r in _file.Rooms)
            if (r.RoomName == roomName) r.Skipped = true;
    }

    public static void OnDeath()
    {
        // Deaths are only recorded while a block is open, and the event carries the block index
        // rather than the room name.
        if (!_recording || _file == null || _currentRoom == null) return;

        _file.Events.Add(new ReplayEvent
        {
            FrameIndex = _absoluteFrame,
            Type = ReplayEventType.Death,
            RoomIndex = _currentRoom.RoomIndex,
        });
    }

    /// <summary>
    /// The trail, dust, slash and speed-ring hooks append straight to file-wide lists stamped with
    /// the current frame, not to the room block. Only the RGB channels of colors are kept.
    /// </summary>
    public static void OnTrail(Vector2 position, Vector2 scale, Color color, int depth, float duration)
    {
        if (!_recording || _file == null) return;
        _file.Trails.Add(new TrailEvent
        {
            FrameIndex = _absoluteFrame,
            X = position.X, Y = position.Y,
            ScaleX = scale.X, ScaleY = scale.Y,
            R = color.R, G = color.G, B = color.B,
            Depth = depth, Duration = duration,
        });
    }

    /// <summary>
    /// Particle counts are clamped to 0–255 to fit a byte, so 300 particles are stored as 255. The
    /// foreground flag becomes 1 or 0.
    /// </summary>
    public static void OnDust(Vector2 position, float direction, int count, bool fg)
    {
        if (!_recording || _file == null) return;
        _file.Dust.Add(new DustEvent
        {
            FrameIndex = _absoluteFrame,
            X = position.X, Y = position.Y,
            Direction = direction,
            Count = (byte)Math.Clamp(count, 0, 255),
            Fg = (byte)(fg ? 1 : 0),
        });
    }

    public static void OnSlashFx(Vector2 position, float direction)
    {
        if (!_recording || _file == null) return;
        _file.SlashFx.Add(new SlashFxEvent
        {
            FrameIndex = _absoluteFrame,
            X = position.X, Y = position.Y,
            Direction = direction,
        });
    }

    public static void OnSpeedRing(Vector2 position, float angle, Color color)
    {
        if (!_recording || _file == null) return;
        _file.SpeedRings.Add(new SpeedRingEvent
        {
            FrameIndex = _absoluteFrame,
            X = position.X, Y = position.Y,
            Angle = angle,
            R = color.R, G = color.G, B = color.B,
        });
    }

    /// <summary>Record an FMOD event play. The instance handle is remembered so the matching
    /// stop can set the event's stop frame.</summary>
    public static void OnSfx(string path, Vector2? position,
        FMOD.Studio.EventInstance? instance = null)
    {
        // Events with a null or empty path are dropped. StopFrameIndex starts at uint.MaxValue,
        // meaning no stop has been seen yet.
        if (!_recording || _file == null || string.IsNullOrEmpty(path)) return;

        _file.Sfx.Add(new SfxEvent
        {
            FrameIndex = _absoluteFrame,
            SfxIndex = _file.GetSfxIndex(path),
            X = position.HasValue ? position.Value.X : 0f,
            Y = position.HasValue ? position.Value.Y : 0f,
            HasPosition = position.HasValue ? (byte)1 : (byte)0,
            StopFrameIndex = uint.MaxValue
        });

        // Only valid instances are remembered, mapped to the event just added, which is last in
        // the list. A repeated instance handle overwrites its older mapping.
        if (instance != null && instance.isValid())
            _activeSfxByInstance[instance] = _file.Sfx.Count - 1;
    }

    /// <summary>Records a cassette beat as a pseudo-SFX, with the sixteenth note in X.</summary>
    public static void OnCassetteBeat(int sixteenthNote)
    {
        // Uses the shared SFX list with the CassetteAudioRecorder.BeatMarker path as its index.
        // HasPosition is 1, and X carries the sixteenth-note number instead of a position.
        if (!_recording || _file == null) return;
        _file.Sfx.Add(new SfxEvent
        {
            FrameIndex = _absoluteFrame,
            SfxIndex = _file.GetSfxIndex(CassetteAudioRecorder.BeatMarker),
            X = sixteenthNote, Y = 0,
            HasPosition = 1, StopFrameIndex = uint.MaxValue,
        });
    }

    /// <summary>Called when an FMOD instance is stopped. Sets the matching SFX event's
    /// StopFrameIndex to the current frame.</summary>
    public static void OnSfxStop(FMOD.Studio.EventInstance instance)
    {
        if (!_recording || _file == null || instance == null) return;
        // Stops for instances OnSfx never saw, or that were already stopped, are ignored.
        if (!_activeSfxByInstance.TryGetValue(instance, out var idx)) return;
        _activeSfxByInstance.Remove(instance);
        // The event is updated through a local and stored back at the same index, so the change
        // lands in the list whether SfxEvent is a class or a struct.
        var ev = _file.Sfx[idx];
        ev.StopFrameIndex = _absoluteFrame;
        _file.Sfx[idx] = ev;
    }

    /// <summary>Per-frame capture of music, session, entities, player and screen state.</summary>
    public static void OnFrameEnd(Level level, Player? player)
    {
        if (!_recording || _file == null || _currentRoom == null) return;
        // Nothing per-frame is captured before a block is open or after the cap. Past the cap the
        // counter stops advancing, so later hook events all carry the cap as their frame index.
        if (_absoluteFrame >= MaxFrames) return; // past the recording cap

        // Order matters: spawns and despawns are swept before spike triggers and entity capture.
        // New entities are thus captured this frame, removed ones are not captured again, and
        // their despawn markers are appended after the sparse list.
        CaptureMusicState(level);
        CaptureCoreMode(level);
        CaptureSessionState(level);
        TrackSpawnsAndDespawns(level, out var despawnFrames);
        CaptureSpikeTriggers();

        // PlayerFrames, ScreenFrames and EntityFrames each gain exactly one entry per frame, so
        // their indices equal the frame offset from the block's StartFrame.
        _currentRoom.PlayerFrames.Add(CapturePlayer(level, player));
        _currentRoom.ScreenFrames.Add(CaptureScreen(level, player));
        CaptureHairStyle(player);
        var entityFrame = CaptureEntitiesSparse();
        if (despawnFrames != null) entityFrame.AddRange(despawnFrames);
        _currentRoom.EntityFrames.Add(entityFrame);

        // Keyframe every 300 frames (5 sec) as fallback re-sync
        if ((_absoluteFrame - _currentRoom.StartFrame) % Keyframe.Interval == 0)
            _currentRoom.Keyframes.Add(CaptureKeyframe());

        // Advanced last, so every event raised during this frame's capture shares the same
        // FrameIndex.
        _absoluteFrame++;
    }

    /// <summary>
    /// Emits a CoreModeEvent only when the mode byte differs from the last one, so a mode that
    /// never changes costs a single event.
    /// </summary>
    private static void CaptureCoreMode(Level level)
    {
        byte mode = (byte)level.CoreMode;
        if (mode == _lastCoreMode) return;
        _lastCoreMode = mode;
        _file!.CoreModes.Add(new CoreModeEvent { FrameIndex = _absoluteFrame, Mode = mode });
    }

    /// <summary>Diff the session's keys, do-not-load entries and flags against the last frame's,
    /// emitting add/remove events.</summary>
    private static void CaptureSessionState(Level level)
    {
        var session = level.Session;
        if (session == null) return;
        // Kinds are 0 for keys, 1 for do-not-load entries and 2 for flags. Keys and do-not-load
        // ids are compared as Level:ID text.
        DiffSet(_lastKeys, session.Keys.Select(k => $"{k.Level}:{k.ID}"), 0);
        DiffSet(_lastDoNotLoad, session.DoNotLoad.Select(d => $"{d.Level}:{d.ID}"), 1);
        DiffSet(_lastFlags, session.Flags, 2);
    }

    /// <summary>
    /// Brings last in line with current and reports the difference. Values new in current produce
    /// an added event and values missing from it a removed event, while duplicates in current
    /// collapse in the HashSet. Example: last {a,b} and current {b,c} give added c, then removed a,
    /// leaving last as {b,c}. On the first frame last is empty, so everything is reported as added.
    /// </summary>
    private static void DiffSet(HashSet<string> last, IEnumerable<string> current, byte kind)
    {
        var now = new HashSet<string>(current);
        foreach (var v in now) if (last.Add(v)) AddSessionEvent(kind, v, added: true);
        last.RemoveWhere(old =>
        {
            if (now.Contains(old)) return false;
            AddSessionEvent(kind, old, added: false);
            return true;
        });
    }

    private static void AddSessionEvent(byte kind, string value, bool added)
    {
        _file!.SessionState.Add(new SessionStateEvent
        {
            FrameIndex = _absoluteFrame, Kind = kind, Added = (byte)(added ? 1 : 0), Value = value,
        });
    }

    /// <summary>
    /// Music event, ambience event and music progress are compared together, and any change writes
    /// one MusicEvent carrying all three. Missing events are recorded as empty strings, and
    /// progress is clamped to 0–255, so 300 becomes 255 and -2 becomes 0.
    /// </summary>
    private static void CaptureMusicState(Level level)
    {
        var audio = level.Session?.Audio;
        if (audio == null) return;

        string music = audio.Music?.Event ?? "";
        string ambience = audio.Ambience?.Event ?? "";
        int progress = audio.Music?.Progress ?? 0;
        // Track all three, since Progress can change without the event key changing.
        if (music == _lastMusic && ambience == _lastAmbience && progress == _lastMusicProgress)
            return;

        _lastMusic = music;
        _lastAmbience = ambience;
        _lastMusicProgress = progress;

        _file!.Music.Add(new MusicEvent
        {
            FrameIndex = _absoluteFrame,
            MusicIndex = _file.GetSfxIndex(music),
            AmbienceIndex = _file.GetSfxIndex(ambience),
            Progress = (byte)Math.Clamp(progress, 0, 255),
        });
    }

    /// <summary>
    /// Does nothing for entities already tracked or rejected in this room, and remembers entities
    /// the classifier declines as rejected. Once 65535 ids are handed out, further entities are
    /// neither tracked nor rejected, so they are checked again on later frames.
    /// </summary>
    private static void TrackEntity(Entity entity)
    {
        if (_currentRoom == null || _file == null) return;
        if (_tracked.ContainsKey(entity) || _rejected.Contains(entity)) return;
        if (!EntityClassifier.ShouldRecord(entity)) { _rejected.Add(entity); return; }
        if (_nextEntityId == ushort.MaxValue) return; // id space spent

        var te = new TrackedEntity { Id = _nextEntityId++, Entity = entity, Sprite = EntityClassifier.GetSprite(entity) };
        _tracked[entity] = te;

        // The manifest entry records spawn position and frame. The type's full name is used, or
        // the short name when FullName is null.
        _currentRoom.Entities.Add(new EntityManifestEntry
        {
            EntityId = te.Id,
            TypeName = entity.GetType().FullName ?? entity.GetType().Name,
            SpawnX = entity.X,
            SpawnY = entity.Y,
            SpawnFrame = _absoluteFrame,
        });
    }

    /// <summary>Sweep the room for entities that appeared since last frame and ones that left
    /// it. Returns the despawn frames for the caller to add to this frame's list, or null.</summary>
    private static void TrackSpawnsAndDespawns(Level level, out List<EntityFrame>? despawnFrames)
    {
        // TrackEntity skips entities it already knows, so this loop only gives new entities ids
        // and manifest entries, on the frame they are first seen.
        despawnFrames = null;
        // Spawns
        foreach (var entity in level.Entities)
        {
            TrackEntity(entity);
        }

        // Despawns
        _despawned.Clear();
        foreach (var (entity, te) in _tracked)
        {
            // An entity counts as gone once its Scene is no longer this level. Its marker frame
            // keeps its last position, with Flags 0 and AnimIndex 65535.
            if (entity.Scene != level)
            {
                _despawned.Add(entity);
                despawnFrames ??= new();
                despawnFrames.Add(new EntityFrame
                {
                    EntityId = te.Id, X = entity.X, Y = entity.Y,
                    Flags = 0, AnimIndex = ushort.MaxValue,
                });
                // Drop the last state so a re-created entity isn't compared against a dead one.
                _lastEntityState.Remove(te.Id);
            }
        }
        // Removal waits until after the loop because _tracked cannot be modified while it is being
        // enumerated.
        foreach (var e in _despawned) _tracked.Remove(e);
    }

    /// <summary>
    /// Builds a PlayerFrame without storing it, though it still interns the animation name into
    /// _file when a file exists.
    /// </summary>
    internal static PlayerFrame CaptureLive(Level level, Player? p) => CapturePlayer(level, p);

    private static PlayerFrame CapturePlayer(Level level, Player? p)
    {
        // Camera, session time, inputs and wind are filled even without a player. SessionTimeMs
        // divides 100 ns ticks by 10000, so 12,345,678 ticks give 1234 ms.
        var frame = new PlayerFrame
        {
            CameraX = level.Camera.Position.X,
            CameraY = level.Camera.Position.Y,
            SessionTimeMs = (uint)(level.Session.Time / TimeSpan.TicksPerMillisecond),
            InputBitmask = CaptureInputs(out var aimAngle),
            AimAngle = aimAngle,
            WindX = level.Wind.X,
            WindY = level.Wind.Y,
        };

        // With no player, or one outside any scene, the position, movement and status fields keep
        // their defaults, including Visible 0.
        if (p == null || p.Scene == null) return frame;

        frame.Visible = p.Visible ? (byte)1 : (byte)0;

        // Capture hair color
        var color = p.Hair?.Color ?? Color.Red;

        // Capture animation as string, intern later
        string animName = p.Sprite?.CurrentAnimationID ?? "";
        var drift = p.movementCounter;
        var scale = p.Sprite?.Scale ?? Vector2.One;

        frame.X = p.X;
        frame.Y = p.Y;
        // Horizontal scale is stored as its absolute value, so it carries no flip; Facing records
        // the direction.
        frame.SpriteScaleX = Math.Abs(scale.X);
        frame.SpriteScaleY = scale.Y;
        frame.Ducking = (byte)(p.Ducking ? 1 : 0);
        frame.RemainderX = drift.X;
        frame.RemainderY = drift.Y;
        frame.SpeedX = p.Speed.X;
        frame.SpeedY = p.Speed.Y;
        // State numbers above 255 are stored as 255.
        frame.StateMachineState = (byte)Math.Min((int)byte.MaxValue, p.StateMachine.State);
        frame.Stamina = p.Stamina;
        frame.Dashes = (byte)p.Dashes;
        // Animation names are interned into the file's table and stored as an index, with 0 when
        // there is no file. Hair color falls back to red when the player has no hair.
        frame.AnimationIndex = _file?.GetAnimationIndex(animName) ?? 0;
        frame.Facing = (byte)(p.Facing == Facings.Right ? 1 : 0);
        frame.HairR = color.R;
        frame.HairG = color.G;
        frame.HairB = color.B;

        CaptureStatus(level, p, ref frame);
        return frame;
    }

    /// <summary>Frames left on a gameplay timer, rounded up, capped at 255.</summary>
    private static byte CeilFrames(float timer)
        => timer > 0f ? (byte)Math.Min(255, Math.Ceiling(timer / Engine.DeltaTime)) : (byte)0;

    /// <summary>Frames left on a gameplay timer, rounded down, capped at 255.</summary>
    private static byte FloorFrames(float timer)
        => timer > 0f ? (byte)Math.Min(255, Math.Floor(timer / Engine.DeltaTime)) : (byte)0;

    /// <summary>Frames left on a timer that runs on the raw delta time, rounded up, capped at 255.</summary>
    private static byte CeilRawFrames(float timer)
        => timer > 0f ? (byte)Math.Min(255, Math.Ceiling(timer / Engine.RawDeltaTime)) : (byte)0;

    /// <summary>
    /// Converts the player's timers into whole frames and packs gameplay conditions into a status
    /// bitmask. Timers use game delta time, except the freeze and unpause timers, which use raw
    /// delta time. Example: at 1/60 s per frame, a 0.06 s timer floors to 3 frames and ceils to 4.
    /// </summary>
    private static void CaptureStatus(Level level, Player p, ref PlayerFrame frame)
    {
        float dashCooldown = p.dashCooldownTimer;
        float noControl = level.unpauseTimer;

        frame.CoyoteFrames = FloorFrames(p.jumpGraceTimer);
        frame.JumpFrames = FloorFrames(p.varJumpTimer);
        frame.DashCooldownFrames = FloorFrames(dashCooldown);
        frame.ForceMoveFrames = CeilFrames(p.forceMoveXTimer);
        frame.ForceMoveDir = (sbyte)Math.Sign(p.forceMoveX);
        frame.RetainFrames = CeilFrames(p.wallSpeedRetentionTimer);
        frame.RetainedSpeed = p.wallSpeedRetained;
        frame.MaxFall = p.maxFall;
        frame.FreezeFrames = CeilRawFrames(Engine.FreezeTimer);
        // While the unpause timer runs it supplies the no-control frames; otherwise the remaining
        // transition frames are used, capped at 255.
        frame.NoControlFrames = noControl > 0f ? CeilRawFrames(noControl) : (byte)Math.Min(255, TransitionFrames.Remaining);

        var lift = p.LiftBoost;
        frame.LiftBoostX = lift.X;
        frame.LiftBoostY = lift.Y;
        // Lift frames are 0 whenever the lift boost is zero, whatever the lift timer holds.
        frame.LiftFrames = lift == Vector2.Zero ? (byte)0 : CeilFrames(p.liftSpeedTimer);

        ushort bits = StatusBit.Alive;
        // InControl needs the player in control, no room transition and no unpause countdown.
        // CanDash additionally needs zero dash cooldown and at least one dash.
        bool fairPlay = p.InControl && !level.Transitioning && noControl <= 0f;
        if (fairPlay) bits |= StatusBit.InControl;
        if (fairPlay && dashCooldown <= 0f && p.Dashes > 0) bits |= StatusBit.CanDash;
        if (p.Dead) bits |= StatusBit.Dead;
        if (level.InCutscene) bits |= StatusBit.InCutscene;
        if (p.Holding is { SlowFall: true }) bits |= StatusBit.HoldingSlowFall;
        if (level.Wipe != null && !level.InCutscene && p.InControl) bits |= StatusBit.Dying;
        if (p.WallJumpCheck(-1)) bits |= StatusBit.WallLeft;
        if (p.WallJumpCheck(1)) bits |= StatusBit.WallRight;
        // CanGrabHoldable is only tested while the player is empty-handed, and the scan stops at
        // the first holdable whose Check accepts the player.
        if (p.Holding == null)
        {
            foreach (Holdable h in level.Tracker.GetComponents<Holdable>())
            {
                if (h.Check(p)) { bits |= StatusBit.CanGrabHoldable; break; }
            }
        }

        frame.Status = bits;
    }

    /// <summary>Records a change of the player's hair state (dash count, sprite tint, hair
    /// colors). Only changes are kept; frames without an event inherit the last one.</summary>
    private static void CaptureHairStyle(Player? player)
    {
        // Needs both hair and sprite. When either is missing, no event is written and the last
        // look stays as the comparison point.
        if (player?.Hair == null || player.Sprite == null) return;

        // The dash count is clamped to -1..127 to fit a signed byte.
        var ev = new HairStyleEvent
        {
            FrameIndex = _absoluteFrame,
            Dashes = (sbyte)Math.Clamp(LiveGhost.LiveGhosts.DashCount(player), -1, 127),
            SpriteTint = LiveGhost.LiveGhosts.SpriteTint(player),
            HairColors = LiveGhost.LiveGhosts.HairColors(player, player.Hair.GetHairColor(0)),
        };
        // Change detection goes through SameLookAs rather than the frame index, so only a
        // different look adds an event.
        if (_lastHairStyle is { } last && last.SameLookAs(ev)) return;
        _lastHairStyle = ev;
        _file!.HairStyles.Add(ev);
    }

    /// <summary>The recorded sprite mode; modes 0 and 1 are packed together with the stable
    /// general skin.</summary>
    private static int RecordedSpriteMode(Player? p)
    {
        // Falls back to the mode PlayerRenderProbe last saw when the player or its sprite is
        // missing. Only modes 0 and 1 are packed with the skin; any other mode is returned
        // unchanged.
        int mode = p?.Sprite != null ? (int)p.Sprite.Mode : PlayerRenderProbe.Mode;
        return mode is 0 or 1 ? LiveGhost.GhostSkin.Pack(mode, LiveGhost.LiveGhosts.StableGeneralSkin()) : mode;
    }

    /// <summary>Stick axes are stored as 16-bit fixed point.</summary>
    private static short PackAxis(float v) =>
        (short)Math.Round(Math.Clamp(v, -1f, 1f) * 32767f);

    /// <summary>
    /// Last recorded hair style; null forces the next CaptureHairStyle call to record.
    /// </summary>
    private static HairStyleEvent? _lastHairStyle;

    /// <summary>
    /// Effects, zoom, shake, flash and sprite mode are read every frame, even without a player. The
    /// fx flags, animation frame, hair stepping and intro and death offsets stay at defaults unless
    /// the player is in a scene and has a sprite.
    /// </summary>
    private static ScreenFrame CaptureScreen(Level level, Player? p)
    {
        var flashColor = level.flashColor;
        var anxietyOrigin = Distort.AnxietyOrigin;
        var shake = level.ShakeVector;

        var zoomFocus = level.ZoomFocusPoint;
        var frame = new ScreenFrame
        {
            Anxiety = Distort.Anxiety,
            AnxietyOriginX = anxietyOrigin.X,
            AnxietyOriginY = anxietyOrigin.Y,
            Glitch = Glitch.Value,
            Zoom = level.Zoom,
            ZoomTarget = level.ZoomTarget,
            ZoomFocusX = zoomFocus.X,
            ZoomFocusY = zoomFocus.Y,
            ScreenPadding = level.ScreenPadding,
            ShakeX = shake.X,
            ShakeY = shake.Y,
            Flash = level.flash,
            FlashR = flashColor.R,
            FlashG = flashColor.G,
            FlashB = flashColor.B,
            SpriteRotation = p?.Sprite?.Rotation ?? 0,
            SpriteMode = RecordedSpriteMode(p),
        };

        // One read backs this frame's input record and the next frame's stale test, so the two
        // can't disagree about which value counts as repeated
        bool aimStale = level.RawTimeActive == _lastRawTimeActive;
        _lastRawTimeActive = level.RawTimeActive;

        // Axes are packed with PackAxis: 0.5 becomes round(0.5 × 32767) = 16384, and values beyond
        // ±1 clamp to ±32767.
        frame.AimX = PackAxis(Input.Aim.Value.X);
        frame.AimY = PackAxis(Input.Aim.Value.Y);
        frame.FeatherX = PackAxis(Input.Feather.Value.X);
        frame.FeatherY = PackAxis(Input.Feather.Value.Y);

        // Everything below is read off the player's body.
        if (p?.Scene == null || p.Sprite == null) return frame;

        // Bit 0 is set whenever this point is reached, so a clear bit 0 means the body fields were
        // skipped. Bit 1 is hair motion simulation and bit 2 the tired flash.
        byte fx = 1 << 0;
        if (p.Hair.SimulateMotion) fx |= 1 << 1;
        if (p.IsTired && p.flash) fx |= 1 << 2;
        // Bit 3 marks a frame where RawTimeActive has not advanced since the previous call.
        if (aimStale) fx |= 1 << 3;
        // During a cutscene skip with a fade wipe, bit 5 is set for a wipe-in and bit 4 otherwise.
        if (level.SkippingCutscene && level.Wipe is FadeWipe wipe) fx |= (byte)(wipe.WipeIn ? 1 << 5 : 1 << 4);
        frame.FxFlags = fx;
        // Animation frame indices above 255 are stored as 255.
        frame.AnimFrame = (byte)Math.Min(255, p.Sprite.CurrentAnimationFrame);

        frame.HairStepX = p.Hair.StepPerSegment.X;
        frame.HairStepY = p.Hair.StepPerSegment.Y;
        frame.HairStepInFacing = p.Hair.StepInFacingPerSegment;
        frame.HairStepApproach = p.Hair.StepApproach;
        frame.HairStepYSine = p.Hair.StepYSinePerSegment;

        frame.IntroEase = p.introEase;
        frame.DeadOffsetX = p.deadOffset.X;
        frame.DeadOffsetY = p.deadOffset.Y;

        return frame;
    }

    /// <summary>Edge-only inputs need the raw per-frame pressed state of the binding.</summary>
    private static bool RawPressed(VirtualButton b) => b.Binding.Pressed(b.GamepadIndex, b.Threshold);

    /// <summary>
    /// Held buttons come from each input's Check, while the Pressed bits read the binding directly
    /// through RawPressed. Pause and ESC share one bit.
    /// </summary>
    private static ushort CaptureInputs(out byte aimAngle)
    {
        ushort bits = 0;
        if (Input.MoveX.Value < 0) bits |= (ushort)InputBit.Left;
        if (Input.MoveX.Value > 0) bits |= (ushort)InputBit.Right;
        if (Input.MoveY.Value < 0) bits |= (ushort)InputBit.Up;
        if (Input.MoveY.Value > 0) bits |= (ushort)InputBit.Down;
        if (Input.Jump.Check) bits |= (ushort)InputBit.Jump;
        if (Input.Dash.Check) bits |= (ushort)InputBit.Dash;
        if (Input.Grab.Check) bits |= (ushort)InputBit.Grab;
        if (Input.CrouchDash.Check) bits |= (ushort)InputBit.CrouchDash;
        if (Input.Talk.Check) bits |= (ushort)InputBit.Talk;
        if (RawPressed(Input.Jump)) bits |= (ushort)InputBit.JumpPressed;
        if (RawPressed(Input.Dash)) bits |= (ushort)InputBit.DashPressed;
        if (RawPressed(Input.Grab)) bits |= (ushort)InputBit.GrabPressed;
        if (RawPressed(Input.CrouchDash)) bits |= (ushort)InputBit.CrouchDashPressed;
        if (Input.Pause.Check || Input.ESC.Check) bits |= (ushort)InputBit.PauseEsc;

        // Analog Feather aim → angle (0-255).
        aimAngle = 0;
        var feather = Input.Feather.Value;
        if (feather != Vector2.Zero)
        {
            // atan2 → [0, 360) degrees → map to [0, 255]
            double deg = Math.Atan2(feather.Y, feather.X) * 180.0 / Math.PI;
            if (deg < 0) deg += 360.0;
            // The angle maps linearly onto 0–255 and truncates: 90° gives 63 and 359° gives 254. A
            // zero feather vector leaves aimAngle at 0, the same value as an angle of 0°.
            aimAngle = (byte)(deg / 360.0 * 255.0);
        }

        return bits;
    }

    /// <summary>
    /// Builds one full EntityFrame for a tracked entity; both the sparse per-frame list and
    /// keyframes use it.
    /// </summary>
    private static EntityFrame CaptureEntity(TrackedEntity te)
    {
        var entity = te.Entity;

        // Refresh sprite if it disappeared or was replaced
        if (te.Sprite == null || te.Sprite.Entity != entity)
            te.Sprite = EntityClassifier.GetSprite(entity);

        // Get animation index. Missing/null id means "no animation".
        var animId = te.Sprite?.CurrentAnimationID;
        // Animation names are interned. 65535 stands for no sprite or an empty animation id, the
        // same value despawn markers carry.
        ushort animIdx = (animId != null && animId.Length > 0) ? _file!.GetAnimationIndex(animId) : ushort.MaxValue;

        // Pack gfx visibility bitmask (up to 8 GraphicsComponents)
        byte gfxMask = 0;
        // Bit i of the mask is the visibility of the i-th GraphicsComponent in component order;
        // components after the eighth are not represented.
        byte i = 0;
        foreach (var c in entity.Components)
        {
            if (c is GraphicsComponent g)
            {
                if (g.Visible) gfxMask |= (byte)(1 << i);
                i++;
                if (i == 8) break; // max
            }
        }

        var frame = new EntityFrame
        {
            EntityId = te.Id,
            X = entity.X,
            Y = entity.Y,
            Flags = EntityClassifier.GetFlags(entity),
            AnimIndex = animIdx,
            GfxMask = gfxMask,
            Extra = EntityClassifier.GetExtra(entity),
        };
        // Tint bytes are only filled for non-white sprite colors, marked by FlagHasTint; a white
        // sprite leaves them at defaults.
        if (te.Sprite is { Color: var tint } && tint != Color.White)
        {
            frame.Flags |= EntityFrame.FlagHasTint;
            frame.TintR = tint.R;
            frame.TintG = tint.G;
            frame.TintB = tint.B;
        }
        // Entities carrying a PlayerHair component also store their first hair segment color and
        // set FlagHasHair.
        if (entity.Get<PlayerHair>() is { } playerHair)
        {
            var hairColor = playerHair.GetHairColor(0);
            frame.Flags |= EntityFrame.FlagHasHair;
            frame.HairR = hairColor.R;
            frame.HairG = hairColor.G;
            frame.HairB = hairColor.B;
        }

        return frame;
    }

    /// <summary>Builds the per-frame entity list as a sparse delta — only entities whose state
    /// changed since last frame get an EntityFrame entry. Keyframes provide random-access
    /// re-sync.</summary>
    private static List<EntityFrame> CaptureEntitiesSparse()
    {
        // An entity is emitted when it has no previous state, as on its first frame, or when any
        // compared field differs. The stored previous state is only replaced when an entry is
        // emitted.
        var frame = new List<EntityFrame>();
        foreach (var (_, te) in _tracked)
        {
            var now = CaptureEntity(te);
            if (!_lastEntityState.TryGetValue(te.Id, out var prev)
                || prev.X != now.X || prev.Y != now.Y
                || prev.Flags != now.Flags || prev.AnimIndex != now.AnimIndex
                || prev.GfxMask != now.GfxMask || prev.Extra != now.Extra
                || prev.TintR != now.TintR || prev.TintG != now.TintG || prev.TintB != now.TintB)
            {
                _lastEntityState[te.Id] = now;
                frame.Add(now);
            }
        }
        return frame;
    }

    /// <summary>
    /// For every tracked spike entity, walks its segments and records each segment's
    /// <c>Triggered</c> flag the first time it goes true.
    /// </summary>
    private static void CaptureSpikeTriggers()
    {
        // Each segment produces at most one event per room block, because the recorded-index sets
        // are cleared on room load.
        if (_currentRoom == null) return;

        foreach (var (entity, te) in _tracked)
        {
            // No accessor means the entity has no spike segments to read.
            var access = SpikeAccessFor(entity.GetType());
            // Entities whose spikes field is null or not an array are skipped.
            if (access?.Spikes.GetValue(entity) is not Array segments) continue;

            if (!_triggeredSpikeSegments.TryGetValue(te.Id, out var recorded))
                _triggeredSpikeSegments[te.Id] = recorded = new();

            // Segment indices must fit a byte, so segments past index 255 are never checked.
            for (int i = 0; i < segments.Length && i <= 255; i++)
            {
                byte segIdx = (byte)i;
                if (recorded.Contains(segIdx)) continue;

                // The boxed value must be exactly true; otherwise the segment stays unrecorded and
                // is read again next frame.
                if (access.Triggered.GetValue(segments.GetValue(i)) is not true) continue;

                recorded.Add(segIdx);
                // Spike events go into the room block, unlike the hook events, which go to the
                // file.
                _currentRoom.SpikeTriggers.Add(new SpikeTriggerEvent
                {
                    EntityId = te.Id,
                    SegmentIndex = segIdx,
                    FrameIndex = _absoluteFrame,
                });
            }
        }
    }

    /// <summary>
    /// Captures every tracked entity in full without reading or updating _lastEntityState, so the
    /// next sparse frame still diffs against the last emitted state.
    /// </summary>
    private static Keyframe CaptureKeyframe()
    {
        var kf = new Keyframe { FrameIndex = _absoluteFrame };
        foreach (var (entity, te) in _tracked)
        {
            kf.Entities.Add(CaptureEntity(te));
        }
        return kf;
    }

    /// <summary>
    /// Moves the open block into _file.Rooms and leaves no block open. With isExit set, it first
    /// writes a RoomExit event at the current frame.
    /// </summary>
    private static void FlushCurrentRoom(bool isExit)
    {
        if (_currentRoom == null || _file == null) return;

        if (isExit)
        {
            _file.Events.Add(new ReplayEvent
            {
                FrameIndex = _absoluteFrame,
                Type = ReplayEventType.RoomExit,
                RoomIndex = _currentRoom.RoomIndex,
            });
        }

        _file.Rooms.Add(_currentRoom);
        _currentRoom = null;
    }

    /// <summary>
    /// Drops the file and the per-room tracking tables. The music, core mode, session and hair
    /// trackers are not cleared here; StartRecording resets them after calling Reset.
    /// </summary>
    private static void Reset()
    {
        _file = null;
        _currentRoom = null;
        _level = null;
        _tracked.Clear();
        _rejected.Clear();
        _lastEntityState.Clear();
        _despawned.Clear();
        _activeSfxByInstance.Clear();
    }
}
