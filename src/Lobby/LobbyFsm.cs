/*
 * Holds the client's view of a custom lobby: membership, host, confirmed settings, the per-map
 * race lifecycle, per-player progress, cumulative points and a capped chat log, plus a separate
 * set of local Pending form fields the player edits before creating a lobby. Server messages
 * arrive through the Handle methods; most that carry a lobby id drop payloads for another lobby,
 * and many raise Changed so subscribers can redraw. A map moves through Stage in order:
 * HandleGenerating sets Generating and raises GenerationRequested, EnterCountdownHold moves to
 * Countdown once local generation is done, MarkRaceActive starts play, and HandleMapOver closes
 * the map and adds points. Leaving is two-step: disconnects, bans, voids and reconnect notices
 * only set PendingExitReason, and ConfirmExit later clears it and calls Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.Replay;

namespace Celeste.Mod.CelesteRanked.Lobby {
public sealed class LobbyFsm {
    // Tracks participants held in a lobby: membership, chat, and host status.
    // Mutated by S2C lobby messages; notifies subscribers via Changed.

    public event Action? Changed;

    // Team-lobby form state (local-only, not synced to players)
    public bool PendingSeeded;
    /// <summary>
    /// Validity is checked in two stages, map source first, then the player count against the race
    /// type. For ranked_maps in seeded mode the code must be longer than the prefix, so "CR-" fails
    /// and "CR-ABC" passes; unseeded needs a non-empty tier and sub-tier. Custom needs at least one
    /// map, and any other source fails. Then "solo" needs exactly 1 player and "head_to_head"
    /// exactly 2, while any other race type accepts any count.
    /// </summary>
    public bool PendingSettingsValid {
        get {
            bool mapSourceValid = PendingMapSource switch {
                "ranked_maps" => PendingSeeded
                    ? PendingMapCode.StartsWith(MapCodePrefix, StringComparison.Ordinal) && PendingMapCode.Length > MapCodePrefix.Length
                    : !string.IsNullOrEmpty(PendingTier) && !string.IsNullOrEmpty(PendingSubTier),
                "custom" => PendingCustomMaps.Count > 0,
                _ => false
            };
            if (!mapSourceValid) return false;
            return PendingRaceType switch {
                "solo" => PendingMaxPlayers == 1,
                "head_to_head" => PendingMaxPlayers == 2,
                _ => true
            };
        }
    }
    public string PendingVisibility = "code_only";
    public string PendingMapSource = "ranked_maps";
    public string PendingTier = "Bronze";
    public string PendingSubTier = "2";
    public string PendingDashes = "One";
    public string PendingBerries = "None";
    public string PendingMapCode = "CR-";
    public readonly List<string> PendingExcludedMaps = new();
    /// <summary>
    /// Entries pair a map sid with a side letter; HandleLobbyCreated copies them into
    /// ConfirmedCustomMaps when the source is custom.
    /// </summary>
    public readonly List<(string Sid, char Side)> PendingCustomMaps = new();
    public string PendingFinishType = "first_finish";
    public int? PendingFinishTimeoutSeconds;
    public bool PendingReplaysEnabled = true;
    public int PendingMaxPlayers = 8;
    public string PendingRaceType = "points";

    /// <summary>
    /// Touches only the Pending form fields; Reset never calls this, so the form keeps its values
    /// after leaving a lobby until this runs.
    /// </summary>
    public void ResetPendingSettings() {
        PendingVisibility = "code_only";
        PendingMapSource = "ranked_maps";
        PendingTier = "Bronze";
        PendingSubTier = "2";
        PendingDashes = "One";
        PendingBerries = "None";
        PendingSeeded = false;
        PendingMapCode = MapCodePrefix;
        PendingExcludedMaps.Clear();
        PendingCustomMaps.Clear();
        PendingFinishType = "first_finish";
        PendingFinishTimeoutSeconds = null;
        PendingReplaysEnabled = true;
        PendingMaxPlayers = 8;
        PendingRaceType = "points";
    }

    public const string MapCodePrefix = "CR-";
    public const string LobbyCodePrefix = "RM-";
    public const int MapCodeLength = 11;
    public const int LobbyCodeLength = 8;
    /// <summary>
    /// Added to the current time in HandleGenerating to set EnterAtMs, but only for map index 0.
    /// </summary>
    private const long FirstMapLeadMs = 5000L;
    /// <summary>
    /// Cap on chat entries; both chat adders drop the oldest entry once the count passes it.
    /// </summary>
    private const int MaxChatHistory = 100;
    /// <summary>
    /// Added to ReadyByMs in EnterCountdownHold when the server has not yet confirmed a countdown
    /// start.
    /// </summary>
    private const long CountdownMs = 3000L;

    public bool InLobby          { get; private set; }
    public string? LobbyId       { get; private set; }
    public string? Code          { get; private set; }
    public string? HostId        { get; private set; }
    /// <summary>
    /// False whenever HostId is null; also false when no match object exists, since the local id is
    /// then null and cannot equal a non-null HostId.
    /// </summary>
    public bool IsHost           => HostId != null && HostId == CelesteRankedModule.Match?.PlayerId;
    /// <summary>
    /// Mutated in place by the join, leave and ban handlers, so readers should re-read it on
    /// Changed rather than cache it.
    /// </summary>
    public readonly List<LobbyParticipantInfo> Participants = new();
    public string? MapSource     { get; private set; }
    public string? Tier          { get; private set; }
    public string? SubTier       { get; private set; }
    public string? Dashes        { get; private set; }
    public string? Berries       { get; private set; }
    public string? FinishType    { get; private set; }
    public int? FinishTimeoutSeconds { get; private set; }
    public bool ReplaysEnabled   { get; private set; }
    public int MaxPlayers        { get; private set; }
    /// <summary>
    /// Unlike the other settings, Reset restores "points" here rather than null.
    /// </summary>
    public string RaceType { get; private set; } = "points";
    public int TotalMaps         { get; private set; }
    public int CurrentMapIndex   { get; private set; }
    /// <summary>
    /// Indexed by map index in HandleGenerating to pick the sid and side of each custom map.
    /// </summary>
    public readonly List<(string Sid, char Side)> ConfirmedCustomMaps = new();

    public enum ExitReason {
        None, Disconnected, HostLeft, Timeout, ServerError, Banned,
    }

    /// <summary>
    /// One entry is appended per HandleMapOver and cleared only by Reset.
    /// </summary>
    public readonly record struct MapHistoryEntry(
        int MapIndex,
        string Label,
        LobbyMapResultEntry[] Results,
        bool Skipped);

    public enum RaceStage {
        None,          // no race state (lobby not in a race)
        Generating,    // S2C_LobbyGenerating received, generation async
        Countdown,     // generation done, player held until the countdown ends
        Active,        // race running
        MapOver,       // map ended; LastMapResults carries the result
    }

    public readonly record struct ParticipantProgress(
        string RoomName,       // "" = not yet reported a room
        int RoomsCompleted,
        int TotalRooms,
        int Deaths,
        int Strawberries,
        long? FinishTimeMs);   // set when the player reached the finish

    // Race state -----------------------------------------------------------

    public RaceStage Stage { get; private set; }
    public string? StartRoomName { get; private set; }
    public long CountdownStartAtMs { get; private set; }
    public bool CountdownConfirmed { get; private set; }
    public long ReadyByMs { get; private set; }
    public long EnterAtMs { get; private set; }
    /// <summary>
    /// Both this and ClockStartAtMs have public setters; this class only zeroes them at each new
    /// map and in Reset.
    /// </summary>
    public bool AwaitingControl { get; set; }
    public long ClockStartAtMs { get; set; }
    public string CurrentMapLabel { get; private set; } = "";
    public string? CurrentMapSid { get; private set; }
    public char CurrentMapSide { get; private set; } = 'A';
    public string? CurrentMapCode { get; private set; }
    public string? CurrentMapSeed { get; private set; }
    public string? CurrentMapTier { get; private set; }
    public string? CurrentMapSubTier { get; private set; }
    public LobbyMapResultEntry[] LastMapResults { get; private set; } = Array.Empty<LobbyMapResultEntry>();
    public bool IsLastMap { get; private set; }
    public bool LastMapSkipped { get; private set; }
    public long? NextMapDeadlineMs { get; private set; }
    public LobbyOverallStandingEntry[]? FinalStandings { get; private set; }

    /// <summary>
    /// Keyed by player id and summed across maps in HandleMapOver; a result with null points adds
    /// 0.
    /// </summary>
    private readonly Dictionary<string, int> _cumulativePoints = new();
    public IReadOnlyDictionary<string, int> CumulativePoints => _cumulativePoints;
    public readonly List<MapHistoryEntry> MapHistory = new();

    public ExitReason PendingExitReason { get; private set; }

    /// <summary>
    /// Only the first exit reason sticks, and only while in a lobby. Pending generation is
    /// cancelled and the replay for the current map is held, but lobby state stays until
    /// ConfirmExit.
    /// </summary>
    public void HandleDisconnected() {
        if (InLobby && PendingExitReason == ExitReason.None) {
            PendingExitReason = ExitReason.Disconnected;
            GenerationFlow.Instance.CancelPendingLobbyGeneration();
            ReplayManager.HoldLobbyReplayOnExit(LobbyId, CurrentMapIndex);
        }
    }

    /// <summary>
    /// Clears the reason before Reset so the next lobby starts with no pending exit.
    /// </summary>
    public void ConfirmExit() {
        PendingExitReason = ExitReason.None;
        Reset();
    }

    // Fires when a lobby is created for this player.
    public event Action? LobbyCreated;

    // Raised when the server announces the next map to generate.
    public event Action<S2C_LobbyGeneratingPayload>? GenerationRequested;

    // Lifecycle ------------------------------------------------------------

    public void HandleLobbyCreated(S2C_LobbyCreatedPayload p) {
        // The creator gets its settings from its own Pending form rather than from the payload,
        // since the server reply carries only the id and code.
        InLobby       = true;
        LobbyId       = p.LobbyId;
        Code          = p.Code;
        HostId        = CelesteRankedModule.Match?.PlayerId;  // creator is the host
        Participants.Clear();
        // The local player is listed only when its id is known; the display name falls back to the
        // id.
        if (CelesteRankedModule.Match?.PlayerId != null) {
            Participants.Add(new LobbyParticipantInfo(
                CelesteRankedModule.Match.PlayerId,
                CelesteRankedModule.Match.PlayerName ?? CelesteRankedModule.Match.PlayerId,
                true));
        }
        MapSource     = PendingMapSource;
        Tier          = PendingTier;
        SubTier       = PendingSubTier;
        Dashes        = PendingDashes;
        Berries       = PendingBerries;
        FinishType    = PendingFinishType;
        FinishTimeoutSeconds = PendingFinishTimeoutSeconds;
        ReplaysEnabled = PendingReplaysEnabled;
        MaxPlayers    = PendingMaxPlayers;
        RaceType      = PendingRaceType;
        CurrentMapIndex = 0;
        ConfirmedCustomMaps.Clear();
        // Custom lobbies play one map per chosen entry, with a floor of 1: three maps give
        // TotalMaps 3, an empty list gives 1. Ranked lobbies start at 1.
        if (PendingMapSource == "custom") {
            ConfirmedCustomMaps.AddRange(PendingCustomMaps);
            TotalMaps = Math.Max(1, PendingCustomMaps.Count);
        } else {
            TotalMaps = 1;
        }
        // Changed fires before LobbyCreated, so LobbyCreated listeners already see the filled-in
        // state.
        Changed?.Invoke();
        LobbyCreated?.Invoke();
    }

    /// <summary>
    /// Replaces membership and settings from the server's lobby snapshot; race stage and progress
    /// are left as they are.
    /// </summary>
    public void HandleLobbyJoined(S2C_LobbyJoinedPayload p) {
        InLobby = true;
        LobbyId = p.Lobby.LobbyId;
        Code    = p.Lobby.Code;
        HostId  = p.Lobby.HostId;
        Participants.Clear();
        Participants.AddRange(p.Lobby.Participants);
        MapSource     = p.Lobby.MapSource;
        FinishType    = p.Lobby.FinishType;
        FinishTimeoutSeconds = p.Lobby.FinishTimeoutSeconds;
        ReplaysEnabled = p.Lobby.ReplaysEnabled;
        MaxPlayers    = p.Lobby.MaxPlayers;
        RaceType      = p.Lobby.RaceType;
        TotalMaps     = p.Lobby.TotalMaps;
        CurrentMapIndex = p.Lobby.CurrentMapIndex;
        ConfirmedCustomMaps.Clear();
        // Tier, SubTier, Dashes and Berries are only set for non-custom lobbies, so for a custom
        // lobby they keep their earlier values.
        if (MapSource == "custom") {
            ParseCustomMaps(p.Lobby.MapSettings, ConfirmedCustomMaps);
        } else {
            // A joiner mirrors the host's ranked_maps settings.
            Tier     = p.Lobby.MapSettings.Tier;
            SubTier  = p.Lobby.MapSettings.SubTier;
            Dashes   = p.Lobby.MapSettings.Dashes;
            Berries  = p.Lobby.MapSettings.Berries;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Appends rather than clearing the target list; callers clear it first. A null map list adds
    /// nothing, and an empty Side string falls back to 'A', while "B" gives 'B'.
    /// </summary>
    private static void ParseCustomMaps(LobbyMapSettings mapSettings, List<(string, char)> into) {
        if (mapSettings.Maps is { } maps) {
            foreach (CustomMap c in maps)
                into.Add((c.Sid, c.Side.Length > 0 ? c.Side[0] : 'A'));
        }
    }

    public void HandlePlayerJoined(S2C_LobbyPlayerJoinedPayload p) {
        // Membership events that arrive outside a lobby are ignored.
        if (!InLobby) return;
        if (Participants.Any(x => x.PlayerId == p.PlayerId)) return; // dedupe reconnects
        Participants.Add(new LobbyParticipantInfo(p.PlayerId, p.Username, false));
        AddSystemMessage($"{p.Username} joined the lobby");
        Changed?.Invoke();
    }

    public void HandlePlayerLeft(S2C_LobbyPlayerLeftPayload p) {
        if (!InLobby) return;
        // The name is looked up before removal so the message can name the player; an unknown id
        // posts no message but still raises Changed.
        var username = Participants.Find(x => x.PlayerId == p.PlayerId)?.Username;
        Participants.RemoveAll(x => x.PlayerId == p.PlayerId);
        if (username != null) AddSystemMessage($"{username} left the lobby");
        // A host handover rides on the leave event; without a new host id the current HostId is
        // kept.
        if (p.NewHostId != null) HostId = p.NewHostId;
        Changed?.Invoke();
    }

    public void HandlePlayerBanned(S2C_LobbyPlayerBannedPayload p) {
        if (!InLobby) return;
        // Both flags are taken before removal; wasHost says whether the local player is the host,
        // not the banned one.
        bool isSelf = p.PlayerId == CelesteRankedModule.Match?.PlayerId;
        bool wasHost = HostId == CelesteRankedModule.Match?.PlayerId;
        Participants.RemoveAll(x => x.PlayerId == p.PlayerId);
        // A self-ban returns before Changed, so the exit surfaces only through PendingExitReason.
        if (isSelf) {
            GenerationFlow.Instance.CancelPendingLobbyGeneration();
            ReplayManager.HoldLobbyReplayOnExit(LobbyId, CurrentMapIndex);
            PendingExitReason = ExitReason.Banned;
            return;
        } else if (!wasHost) {
            // The host gets no message here; everyone else hears about it.
            AddSystemMessage($"{p.Username} was banned by the host");
        }
        Changed?.Invoke();
    }

    public void HandleConnected(S2C_ConnectedPayload p) {
        // On reconnect the server may report an exit from the lobby still held here; a different
        // or missing lobby id leaves state untouched. Unlike HandleDisconnected this overwrites
        // any reason already set, and neither this nor HandleVoid raises Changed.
        if (p.PendingLobbyExit == null || LobbyId != p.PendingLobbyExit.LobbyId) return;
        GenerationFlow.Instance.CancelPendingLobbyGeneration();
        ReplayManager.HoldLobbyReplayOnExit(LobbyId, CurrentMapIndex);
        // Only "host_left" maps to HostLeft; any other reason counts as a disconnect.
        PendingExitReason = p.PendingLobbyExit.Reason == "host_left"
            ? ExitReason.HostLeft
            : ExitReason.Disconnected;
    }

    public void HandleVoid(S2C_LobbyVoidPayload p) {
        if (LobbyId != p.LobbyId) return;
        GenerationFlow.Instance.CancelPendingLobbyGeneration();
        ReplayManager.HoldLobbyReplayOnExit(LobbyId, CurrentMapIndex);
        // Any reason other than "host_left" or "timeout" is treated as a server error.
        PendingExitReason = p.Reason switch {
            "host_left" => ExitReason.HostLeft,
            "timeout"   => ExitReason.Timeout,
            _           => ExitReason.ServerError,
        };
    }

    // Race lifecycle ------------------------------------------------------

    public void HandleGenerating(S2C_LobbyGeneratingPayload p) {
        if (LobbyId != p.LobbyId) return;
        if (Stage != RaceStage.None && Stage != RaceStage.MapOver) return;  // mid-map duplicate is dropped
        // Room skip state is reset so nothing carries over from the previous map.
        CelesteRanked.Match.RoomSkip.Reset();
        CurrentMapIndex  = p.MapIndex;
        TotalMaps        = p.TotalMaps;
        CurrentMapLabel  = p.Label;
        CurrentMapCode   = p.MapCode;
        CurrentMapSeed   = p.Seed;
        CurrentMapTier   = p.Tier;
        CurrentMapSubTier = p.SubTier;
        Stage            = RaceStage.Generating;
        // A missing ready deadline becomes 0, which EnterCountdownHold reads as no deadline.
        ReadyByMs        = p.ReadyBy ?? 0;
        // The first map gets a lead-in delay before it is entered.
        EnterAtMs        = p.MapIndex == 0 ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + FirstMapLeadMs : 0;
        // Timing, finish and result fields from the previous map are cleared so stale values
        // cannot leak into the new one.
        CountdownConfirmed = false;
        CountdownStartAtMs = 0;
        AwaitingControl  = false;
        ClockStartAtMs   = 0;
        LocalFinishTimeMs = null;
        LastMapResults   = Array.Empty<LobbyMapResultEntry>();
        NextMapDeadlineMs = null;
        // Sid and side are only taken when the index is within the confirmed list; otherwise
        // CurrentMapSid and CurrentMapSide keep their previous values.
        if (MapSource == "custom" && p.MapIndex >= 0 && p.MapIndex < ConfirmedCustomMaps.Count) {
            var (sid, side) = ConfirmedCustomMaps[p.MapIndex];
            CurrentMapSid  = sid;
            CurrentMapSide = side;
        }
        _progress.Clear();  // each new map has its own per-player progress, starting from scratch
        // Changed fires before GenerationRequested, so subscribers already see the Generating
        // stage when generation starts.
        Changed?.Invoke();
        GenerationRequested?.Invoke(p);
    }

    public void HandleCountdownStart(S2C_LobbyCountdownStartPayload p) {
        if (LobbyId != p.LobbyId) return;
        // Accepted in Generating and Countdown only; setting CountdownConfirmed stops
        // EnterCountdownHold from replacing this time with its estimate.
        if (Stage is not (RaceStage.Generating or RaceStage.Countdown)) return;
        // A lobby still generating accepts the confirmed start time too, not just one already held.
        CountdownStartAtMs = p.StartAt;
        CountdownConfirmed = true;
        Changed?.Invoke();
    }

    public void EnterCountdownHold() {
        // Once local generation is done: use the server's confirmed countdown start time if
        // there is one, otherwise estimate it from the ready deadline.
        if (Stage != RaceStage.Generating) return;
        Stage = RaceStage.Countdown;
        // Example: ReadyByMs 10000 gives a start of 13000; ReadyByMs 0 gives 0.
        if (!CountdownConfirmed)
            CountdownStartAtMs = ReadyByMs > 0 ? ReadyByMs + CountdownMs : 0;
        Changed?.Invoke();
    }

    public int RoomsCompleted { get; private set; }
    public int TotalRooms { get; private set; }
    public int Deaths { get; private set; }
    public int Strawberries { get; private set; }
    public string CurrentRoomName { get; private set; } = "";
    private readonly HashSet<string> _visitedRooms = new();
    private readonly Dictionary<string, ParticipantProgress> _progress = new();
    public IReadOnlyDictionary<string, ParticipantProgress> Progress => _progress;
    private int _pendingTotalRooms;
    /// <summary>
    /// Must be called before MarkRaceActive, which copies this value into TotalRooms.
    /// </summary>
    public void SetPendingTotalRooms(int total) => _pendingTotalRooms = total;

    /// <summary>
    /// Only moves from Countdown, so a second call or a call out of order does nothing. Local
    /// counters restart at one room, zero deaths and zero berries.
    /// </summary>
    public void MarkRaceActive() {
        if (Stage != RaceStage.Countdown) return;
        Stage = RaceStage.Active;
        RoomsCompleted = 1;     // the start room counts; later transitions add on top
        TotalRooms = _pendingTotalRooms;
        Deaths = 0;
        Strawberries = 0;
        CurrentRoomName = "";
        _visitedRooms.Clear();
        // The start room is read from the current scene's session; when the scene is not a level,
        // or the name is empty, it becomes null.
        StartRoomName = Monocle.Engine.Scene is Level starting ? starting.Session.Level : "";
        if (StartRoomName.Length == 0) StartRoomName = null;
        GameplayHooks.SetCurrentRoom(StartRoomName ?? "");
        if (StartRoomName is not null) _visitedRooms.Add(StartRoomName);
        // Every other participant gets a starting entry, but entries already filled by earlier
        // progress or finish messages are not overwritten. The null-forgiving operator assumes a
        // match object exists.
        foreach (var p in Participants) {
            if (p.PlayerId != CelesteRankedModule.Match!.PlayerId && !_progress.ContainsKey(p.PlayerId))
                _progress[p.PlayerId] = new ParticipantProgress("", 1, TotalRooms, 0, 0, null);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns true only on the first visit to a room. Example: start room "a" gives 1; entering
    /// "b" gives 2; going back to "a" updates CurrentRoomName but leaves the count at 2 and returns
    /// false.
    /// </summary>
    public bool RecordRoomTransition(string roomName, int totalRooms) {
        if (Stage != RaceStage.Active) return false;
        CurrentRoomName = roomName;
        bool isNew = _visitedRooms.Add(roomName);
        if (isNew) RoomsCompleted++;
        return isNew;
    }

    /// <summary>
    /// Deaths and berries count only while the stage is Active.
    /// </summary>
    public void RecordDeath() { if (Stage == RaceStage.Active) Deaths++; }

    public void RecordStrawberry() { if (Stage == RaceStage.Active) Strawberries++; }

    // Set when the local player reached the finish.
    public long? LocalFinishTimeMs { get; private set; }
    public bool LocalFinished => LocalFinishTimeMs != null;

    public void MarkLocalFinished(long timeMs) => LocalFinishTimeMs = timeMs;

    // The level is frozen once the map is over or the local player has finished.
    public bool LevelFrozen => Stage == RaceStage.MapOver || LocalFinished;
    public bool PlayerHeld => Stage == RaceStage.Countdown;

    /// <summary>
    /// Not gated by stage and raises no Changed. A first message for a player starts from the
    /// default struct, and the with expression keeps FinishTimeMs. RoomsCompleted is clamped to at
    /// least 1, in line with counting the start room.
    /// </summary>
    public void HandleOpponentProgress(S2C_LobbyOpponentProgressPayload p) {
        if (LobbyId != p.LobbyId) return;
        var prev = _progress.TryGetValue(p.PlayerId, out var existing) ? existing : default;
        _progress[p.PlayerId] = prev with {
            RoomName       = p.RoomName,
            RoomsCompleted = Math.Max(p.RoomsCompleted, 1),
            TotalRooms     = p.TotalRooms,
            Deaths         = p.Deaths,
            Strawberries   = p.Strawberries,
        };
    }

    /// <summary>
    /// Only the finish time is replaced; with no earlier entry the other fields stay at their
    /// defaults.
    /// </summary>
    public void HandlePlayerFinished(S2C_LobbyPlayerFinishedPayload p) {
        if (LobbyId != p.LobbyId) return;
        var prev = _progress.TryGetValue(p.PlayerId, out var existing) ? existing : default;
        _progress[p.PlayerId] = prev with { FinishTimeMs = p.TimeMs };
    }

    public void HandleMapOver(S2C_LobbyMapOverPayload p) {
        if (LobbyId != p.LobbyId) return;
        // Duplicate or late map-over messages are dropped unless the stage is Active.
        if (Stage != RaceStage.Active) return;  // stale/duplicate broadcast - don't stop a live timer
        Stage = RaceStage.MapOver;
        RoomSkip.EndRace();
        LastMapResults = p.Results;
        CurrentMapLabel = p.Label;
        IsLastMap = p.IsLastMap;
        LastMapSkipped = p.Skipped;
        foreach (var r in p.Results) {
            // Example: a player with 10 points and a result of 5 ends at 15; a null result leaves
            // the total unchanged but still creates a 0 entry.
            _cumulativePoints[r.PlayerId] = _cumulativePoints.GetValueOrDefault(r.PlayerId) + (r.Points ?? 0);
        }
        // The entry uses the map index stored by HandleGenerating, not one from this payload.
        MapHistory.Add(new MapHistoryEntry(CurrentMapIndex, p.Label, p.Results, p.Skipped));
        if (p.Skipped) AddSystemMessage("Host skipped this map...");
        Changed?.Invoke();
    }

    // Clears the next-map deadline and posts the refusal reason to chat.
    public void RoundRefused(string message) {
        // Clearing the deadline ends any next-map countdown shown from NextMapDeadlineMs.
        NextMapDeadlineMs = null;
        AddSystemMessage(message);
        Changed?.Invoke();
    }

    public void HandleNextMapCountdown(S2C_LobbyNextMapCountdownPayload p) {
        if (LobbyId != p.LobbyId) return;
        // The deadline stays until a new map begins, a round is refused or Reset runs.
        NextMapDeadlineMs = p.DeadlineAt;
        Changed?.Invoke();
    }

    public void HandleRaceOver(S2C_LobbyRaceOverPayload p) {
        if (LobbyId != p.LobbyId) return;
        // Race totals come from the server here; CumulativePoints, summed locally, is kept
        // separately.
        FinalStandings = p.Standings;
        Changed?.Invoke();
    }

    // Chat ----------------------------------------------------------------

    private readonly List<ChatMessage> _chatHistory = new();
    public IReadOnlyList<ChatMessage> RecentChatMessages => _chatHistory;

    public void HandleChatMessage(S2C_ChatMessagePayload p) {
        // Only messages with a lobby id are kept; the id is not compared with LobbyId, and no
        // Changed is raised.
        if (p.LobbyId == null) return;   // not for us
        _chatHistory.Add(new ChatMessage(p.PlayerId, p.Username, p.Text, p.SentAt, false));
        if (_chatHistory.Count > MaxChatHistory)
            _chatHistory.RemoveAt(0);
    }

    public void AddSystemMessage(string text) {
        // System entries have empty id and name, the system flag set, and a local timestamp.
        _chatHistory.Add(new ChatMessage("", "", text,
                         DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), true));
        if (_chatHistory.Count > MaxChatHistory)
            _chatHistory.RemoveAt(0);
    }

    /// <summary>
    /// Clears confirmed lobby, race, progress and chat state. The Pending form fields and
    /// PendingExitReason are left alone, which is why ConfirmExit clears the reason itself.
    /// </summary>
    public void Reset() {
        InLobby      = false;
        LobbyId      = null;
        Code         = null;
        HostId       = null;
        Participants.Clear();
        MapSource    = null;
        Tier         = null;
        SubTier      = null;
        Dashes       = null;
        Berries      = null;
        FinishType   = null;
        FinishTimeoutSeconds = null;
        ReplaysEnabled = false;
        MaxPlayers   = 0;
        RaceType     = "points";
        TotalMaps    = 0;
        CurrentMapIndex = 0;
        ConfirmedCustomMaps.Clear();
        Stage        = RaceStage.None;
        LocalFinishTimeMs = null;
        RoomSkip.EndRace();
        CountdownStartAtMs = 0;
        CountdownConfirmed = false;
        ReadyByMs    = 0;
        EnterAtMs    = 0;
        AwaitingControl = false;
        ClockStartAtMs = 0;
        CurrentMapLabel = "";
        CurrentMapSid   = null;
        CurrentMapSide  = 'A';
        CurrentMapCode = null;
        CurrentMapSeed = null;
        CurrentMapTier = null;
        CurrentMapSubTier = null;
        LastMapResults  = Array.Empty<LobbyMapResultEntry>();
        IsLastMap       = false;
        NextMapDeadlineMs = null;
        FinalStandings  = null;
        _cumulativePoints.Clear();
        MapHistory.Clear();
        RoomsCompleted  = 0;
        TotalRooms      = 0;
        Deaths          = 0;
        Strawberries    = 0;
        CurrentRoomName = "";
        _visitedRooms.Clear();
        _progress.Clear();
        _chatHistory.Clear();
        Changed?.Invoke();
    }
}
}
