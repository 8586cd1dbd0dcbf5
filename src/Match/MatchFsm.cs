using System;
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.Replay;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Celeste.Mod.CelesteRanked.Match;

/// <summary>
/// Top-level state machine for the ranked client. Drives phase transitions, owns the match identity,
/// and bridges S2C payloads to UI / generation / replay actions.
/// </summary>
public sealed class MatchFsm
{
    public MatchState State { get; private set; } = MatchState.Disconnected;

    public string PlayerId { get; private set; }
    public string PlayerName { get; private set; }
    public int? PlayerElo { get; private set; }
    public string PlayerTier { get; private set; }
    public string PlayerSubTier { get; private set; }
    // Ladder rank position. Null when the player isn't ranked yet.
    public int? PlayerRank { get; private set; }
    // How many placement matches remain. 0 once the player is ranked.
    public int PlacementMatchesRemaining { get; private set; }
    public string SuggestedUsername { get; private set; }
    public bool VersionMismatch { get; private set; }
    public string VersionMismatchDetail { get; private set; }
    public bool WasMidMatchWhenDisconnected { get; private set; }
    private MatchState _stateBeforeDisconnect = MatchState.Disconnected;
    // Cumulative raw counts at the moment of WS drop, so a death / strawberry
    // counted while away can be re-sent on reconnect.
    private int _deathsAtDisconnect;
    private int _strawberriesAtDisconnect;
    // The WS dropped while in Queuing, so the server pulled the player out of
    // the queue with no notice. Surfaced on reconnect as an explicit
    // "queue dropped" notice and a reset to Idle instead of silently resuming a
    // queue that's empty server-side.
    public bool WasQueuingWhenDisconnected { get; private set; }
    // Set on reconnect when the WS dropped while queuing. Cleared by ConfirmQueueDropNotice.
    public bool PendingQueueDropNotice { get; private set; }
    // The opponent abandoned the match before it started. The server pulled us
    // back into a fresh queue, so surface an explicit notice rather than
    // silently resuming a match that no longer exists.
    public bool PendingAbandonedNotice { get; private set; }
    public bool PendingForcedForfeitNotice { get; private set; }
    public DateTimeOffset DisconnectedAtlocal { get; private set; }

    // Match identity. Populated by match.found
    public string MatchId { get; private set; }
    public string Seed { get; private set; }
    // Server-assigned ruleset for this match.
    public MatchPreset MatchPreset { get; private set; }
    // Formats the server's seed into a "CR-XXXXXXXX" code for support/debug. Both clients can compute it
    // independently and confirm they're looking at the same match.
    public string MapCode { get; private set; }
    public long StartAtEpochMs { get; private set; }

    // When this client transitioned Queuing -> Generating. Null if the match didn't go through a
    // fresh Queuing phase this session.
    public DateTimeOffset? MatchFoundAt { get; private set; }
    // When this client last entered Queuing (joined the queue, restarted the wait clock, or was
    // requeued after an abandon).
    public DateTimeOffset? QueueStartedAt { get; private set; }

    // Local progress, driven by room transitions and death hooks while racing.
    public int RoomsCompleted { get; private set; }
    public int TotalRooms { get; private set; }
    public string StartRoomName { get; private set; }
    public void SetStartRoom(string roomName) => StartRoomName = roomName;
    public int Deaths { get; private set; }
    public int Strawberries { get; private set; }
    public long MatchStartedAt { get; private set; } // epoch ms client should report at finish
    // Milliseconds, stamped by RecordLevelComplete as the run's elapsed clock.
    public long FinalTimeMs { get; private set; }

    // Per-room split checkpoints, accumulated as the player runs. Cleared on a fresh match in
    // ResetRunStats. They are self-reported and only meant for display.
    public readonly record struct RoomSplit(string RoomName, long TimeMs, int CumulativeDeaths);
    public List<RoomSplit> RoomSplits { get; } = new();

    // Derived
    public bool StartConfirmed { get; private set; }

    // Opponent (filled on match.found, updated on opponent.* messages)
    public string OpponentId { get; private set; }
    public string OpponentName { get; private set; }
    public int? OpponentStartElo { get; private set; }
    public string OpponentTier { get; private set; }
    public string OpponentSubTier { get; private set; }
    public string[] OpponentMapPool { get; private set; }

    // Our own map pool, snapshotted from MapPools.Mine when a match is found.
    public string[] MyMapPool { get; private set; } = System.Array.Empty<string>();
    public bool OpponentDisconnected { get; private set; }
    public int OpponentDisconnectGraceSeconds { get; private set; }
    public DateTimeOffset OpponentDisconnectedAtLocal { get; private set; }
    public DrawOfferState DrawOfferState { get; private set; } = DrawOfferState.None;

    // Live progress. These track the opponent as of their last reported event.
    public int OpponentRooms { get; private set; }
    public int OpponentDeaths { get; private set; }
    public int OpponentStrawberries { get; private set; }

    // Opponent's finish time in ms. Null until they have crossed the finish.
    public long? OpponentFinishedAt { get; private set; }

    // Other match state
    private readonly List<global::Celeste.Mod.CelesteRanked.Net.ChatMessage> _chatHistory = new();
    public IReadOnlyList<global::Celeste.Mod.CelesteRanked.Net.ChatMessage> RecentChatMessages => _chatHistory;

    // Logs an event-list line into the chat history as a system message.
    public void AddSystemMessage(string text)
    {
        _chatHistory.Add(new global::Celeste.Mod.CelesteRanked.Net.ChatMessage(
            "", "", text, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), IsSystem: true));
        // The history is capped at MaxChatHistory (100), and the oldest entry is dropped first.
        if (_chatHistory.Count > MaxChatHistory) _chatHistory.RemoveAt(0);
    }

    public int ReconnectGraceSecondsConfig { get; private set; } = 60;

    public bool WhitelistOk { get; private set; } = true;
    public string[] WhitelistViolations { get; private set; } = System.Array.Empty<string>();
    // Lobby-time check, surfaced as a pre-queue warning separate from the in-run whitelist.
    public bool LobbyWhitelistOk { get; private set; } = true;
    public string[] LobbyWhitelistViolations { get; private set; } = System.Array.Empty<string>();
    public bool UsernameConfirmed { get; private set; } = true;  // starts true; set from S2C_ConnectedPayload, true again once S2C_UsernameSetPayload arrives

    // ---------------------------------------------------------------- events

    public event Action<string> GenerateRequested;   // raised when OnMatchFound -> Generating
    public event Action MatchStarted;                // raised when the countdown expires locally. Match goes Active.
    public event Action<S2C_MatchOverPayload> MatchEnded;

    // ---------------------------------------------------------------- handlers

    public void HandleConnected(S2C_ConnectedPayload p)
    {
        PlayerId = p.PlayerId;
        PlayerName = p.Username;
        PlayerElo = p.Elo;
        PlayerTier = p.Tier;
        PlayerSubTier = p.SubTier;
        PlayerRank = p.Rank;
        PlacementMatchesRemaining = p.PlacementMatchesRemaining;
        WhitelistOk = p.WhitelistOk;
        WhitelistViolations = p.WhitelistViolations ?? System.Array.Empty<string>();
        LobbyWhitelistOk = p.LobbyWhitelistOk;
        LobbyWhitelistViolations = p.LobbyWhitelistViolations ?? System.Array.Empty<string>();

        // Username confirmation
        UsernameConfirmed = p.UsernameConfirmed;
        SuggestedUsername = p.SuggestedUsername;

        // Version compatibility
        VersionMismatch = p.PoolVersion != 1
            || p.ConfigVersion != 1
            || p.CodeVersion != 1;
        VersionMismatchDetail = VersionMismatch
            ? $"Server expects pool/config/code v{p.PoolVersion}/{p.ConfigVersion}/{p.CodeVersion}, " +
              "this mod is v1/1/1. Update CelesteRanked."
            : null;

        ReconnectGraceSecondsConfig = p.ReconnectGraceSeconds;

        if (WasMidMatchWhenDisconnected)
        {
            WasMidMatchWhenDisconnected = false;
            FinishedWhileDisconnected = false;

            // Results is restored whatever ActiveMatchId says, because that match is already over
            // and its result has been shown.
            if (_stateBeforeDisconnect == MatchState.Results)
            {
                Transition(MatchState.Results, "reconnected on results");
            }
            else if (p.ActiveMatchId is not null
                     && p.ActiveMatchId == MatchId)
            {
                // Still matched on the server. Restore the phase and keep playing.
                // A restored Finishing phase restarts its watchdog from now.
                if (_stateBeforeDisconnect == MatchState.Finishing)
                    FinishingStartedAt = DateTimeOffset.UtcNow;
                Transition(_stateBeforeDisconnect, "reconnected mid-match");

                // Re-send the current cumulative death / strawberry counts if they moved
                // while disconnected, so the server keeps a complete count.
                if (State == MatchState.Active)
                {
                    if (Deaths != _deathsAtDisconnect)
                        CelesteRankedModule.Client.SendDeath(p.ActiveMatchId, Deaths);
                    if (Strawberries != _strawberriesAtDisconnect)
                        CelesteRankedModule.Client.SendStrawberry(p.ActiveMatchId, Strawberries);
                }
            }
            else
            {
                // The server can no longer name a live match for us. ConnectedPayload carries
                // the terminal state (KnownMatchStatus) that produced this, so resolve the leave
                // notice and the recording's outcome directly from it.
                string goneMatchId = MatchId;
                // The id is captured before MatchId is cleared, because the recording still has to
                // be closed under it below.
                MatchId = null;
                DrawOfferState = DrawOfferState.None;
                ResetRunStats();

                // Only fill the reason when nothing more specific has already been recorded. An
                // S2C_MatchVoidPayload received earlier always carries a reason and wins.
                if (PendingVoidReason == VoidReason.None)
                {
                    PendingVoidReason = p.KnownMatchStatus switch
                    {
                        "void"      => VoidReason.ServerVoided,
                        "forfeited" => VoidReason.ForfeitedWhileAway,
                        "complete" or "drawn" => VoidReason.ResolvedWhileAway,
                        _ => VoidReason.NoLongerLive,
                    };
                }

                if (ReplayRecorder.IsRecording)
                    ReplayManager.FinishMatchRecording(goneMatchId, forfeit: false);

                Transition(MatchState.Idle, "reconnected: match no longer live server-side");
            }
        }
        else
        {
            // Queue drop: we were queuing when the WS went away, so the server pulled us
            // out of the queue with no notice. Tell the player explicitly rather than
            // silently resuming a queue that's empty server-side.
            if (WasQueuingWhenDisconnected)
                PendingQueueDropNotice = true;
            // The queue flag is cleared on every non-mid-match connect, so the queue-drop notice
            // is raised at most once per drop.
            WasQueuingWhenDisconnected = false;

            Transition(MatchState.Idle, "connected");
        }

        Logger.Log(LogLevel.Info, "CelesteRanked",
            $"[FSM] Authenticated: {PlayerName} ({PlayerElo} ELO, {PlayerTier} {PlayerSubTier}). " +
            (WhitelistOk ? "" : $"Whitelist violations: {string.Join(", ", WhitelistViolations)}"));

        if (VersionMismatch)
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[FSM] {VersionMismatchDetail}");
    }

    // Called when the WebSocket disconnects (intentional or dropped). A disconnect while racing,
    // finishing or on the results screen is kept recoverable until the reconnect grace runs out.
    // A match that hasn't started yet is dropped, and a dropped queue is recorded so the
    // reconnect surfaces an explicit "you were pulled out" notice.
    public void HandleDisconnected()
    {
        // Results is snapshotted too, so DisconnectedOnResults can tell the results screen apart
        // from a live race while disconnected.
        if (State is MatchState.Active or MatchState.Finishing or MatchState.Results)
        {
            WasMidMatchWhenDisconnected = true;
            _stateBeforeDisconnect = State;
            // These snapshots are compared on reconnect to decide whether death or strawberry
            // counts must be re-sent.
            _deathsAtDisconnect = Deaths;
            _strawberriesAtDisconnect = Strawberries;
            DisconnectedAtlocal = DateTimeOffset.UtcNow;
        }
        else
        {
            // A match that has not started is dropped locally and treated like a queue drop, so
            // the reconnect shows the pulled-out notice.
            if (State is MatchState.Generating or MatchState.Countdown)
            {
                MatchId = null;
                MatchFoundAt = null;
                GenerationFlow.Instance.CancelPendingGeneration();

                WasQueuingWhenDisconnected = true;
            }
            else if (State == MatchState.Queuing)
            {
                WasQueuingWhenDisconnected = true;
            }
        }
        Transition(MatchState.Disconnected, "WS disconnected");
    }

    public void HandleUsernameSet(S2C_UsernameSetPayload p)
    {
        PlayerName = p.Username;
        UsernameConfirmed = true;
    }

    public void HandleMatchFound(S2C_MatchFoundPayload p)
    {
        // match.found is ignored unless Queuing, so a late or repeated message cannot restart a
        // match already in progress.
        if (State != MatchState.Queuing) return;

        // Cancel any in-progress watch flow. The replay screen will get overwritten by the new match.
        ReplayManager.CancelWatchFlow();

        MatchId = p.MatchId;
        Seed = p.Seed;
        MatchPreset = p.Preset;
        // Reset per-match heart state before generation starts.
        CelesteRankedModule.HeartCollected = false;
        CelesteRankedModule.CollectedHeartColor = null;
        // Guard against a server that sends no preset.
        MapCode = p.Preset is not null ? ComputeMapCode(p.Seed, p.Preset) : null;
        StartAtEpochMs = p.StartAt;
        StartConfirmed = false;
        OpponentId = p.Opponent.Id;
        OpponentName = p.Opponent.Username;
        OpponentStartElo = p.Opponent.Elo;
        OpponentTier = p.Opponent.Tier;
        OpponentSubTier = p.Opponent.SubTier;
        OpponentMapPool = p.Opponent.MapPoolExclusions;
        // The pool is copied here so later edits to MapPools.Mine do not change this match's
        // snapshot.
        MyMapPool = MapPools.Mine.ToArray();
        MatchFoundAt = DateTimeOffset.UtcNow;

        // Run stats, including chat and draw state, are cleared before Transition and before
        // GenerateRequested fires, so handlers never see the last match's numbers.
        ResetRunStats();
        Transition(MatchState.Generating,
            $"match found: {p.MatchId}, " +
            $"seed={p.Seed}, " +
            $"tier={p.Preset?.Tier}/{p.Preset?.SubTier}, " +
            $"mapCode={MapCode}, " +
            $"opponent={p.Opponent.Username} ({p.Opponent.Elo} ELO)");

        // This is raised after the state is already Generating, so a handler that reads State sees
        // the new phase.
        GenerateRequested?.Invoke(p.Seed);
    }

    // Derives the displayable "CR-XXXXXXXX" match code from the seed (plus preset identity, for completeness).
    // SHA-256 the canonical string, take the first 8 bytes as a number, then encode that number in base-31
    // using an unambiguous alphabet (no 0/O, 1/I/L) so there's no way to misread a character.
    public static string ComputeMapCode(string seed, MatchPreset preset)
    {
        // The field order and separators are part of the code. Both clients and the server's
        // MapCode (checked in HandleMatchOver) must build this same string, so reordering or
        // reformatting any field changes every code. string.Join writes null fields as empty.
        string canonical = string.Join("|", seed, preset.Tier, preset.SubTier,
            preset.Dashes, preset.Length, preset.Difficulty,
            preset.PoolVersion.ToString(), preset.ConfigVersion.ToString(), preset.CodeVersion.ToString());
        // Fold in the excluded maps when present (both clients do, so still agreed).
        if (preset.ExcludedMaps is { Length: > 0 } ex)
            canonical += "|" + string.Join(",", ex);

        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        // The first 8 hash bytes are read big-endian into one 64-bit value, so hash[0] lands in
        // the top byte. Both clients must read them the same way, or they will show different
        // codes for the same match.
        ulong v = ((ulong)hash[0] << 56) | ((ulong)hash[1] << 48) | ((ulong)hash[2] << 40) | ((ulong)hash[3] << 32)
                | ((ulong)hash[4] << 24) | ((ulong)hash[5] << 16) | ((ulong)hash[6] << 8) | hash[7];
        const string alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789"; // 31 symbols, no 0/O/1/I/L
        var sb = new System.Text.StringBuilder(8);
        // Each step takes the lowest base-31 digit, and Insert(0) puts it in front, so the most
        // significant digit ends up first. Only 8 digits are kept, so the code is really v mod
        // 31^8, about 8.5e11 values. Example: v = 31 gives digits 0 then 1 and then zeros, which
        // is "CR-AAAAAABA". Leading zero digits come out as 'A'.
        for (int i = 0; i < 8; i++) { sb.Insert(0, alphabet[(int)(v % 31)]); v /= 31; }
        return "CR-" + sb;
    }

    public void HandleMapReady()
    {
        if (State != MatchState.Generating) return;
        Transition(MatchState.Countdown, "map ready. Entering level, waiting for match.start");
    }

    // Polled from the game loop during Countdown. Once the server's confirmed StartAt has passed, the
    // shared RaceClock is started and the match becomes Active. Guarded by StartConfirmed so this step
    // only fires after the server has confirmed StartAt, never before.
    public void TickCountdown(long clockOffsetMs)
    {
        if (State != MatchState.Countdown) return;
        if (!StartConfirmed) return;  // still in the gap between MapReady and Start, so not time yet

        // The offset moves the local clock onto server time. Example: local 1,000,000 plus an
        // offset of 250 gives 1,000,250, which is then compared with StartAt.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + clockOffsetMs;
        if (now < StartAtEpochMs) return;

        MatchStartedAt = now;
        // Once the race is live the opponent is shown in at least room 1, the same floor that
        // HandleOpponentProgress applies.
        OpponentRooms = Math.Max(OpponentRooms, 1);
        // The clock starts at however late this poll ran. Example: a poll 40 ms after StartAt
        // starts the clock at 40, so both clients measure from the same instant.
        RaceClock.Start(now - StartAtEpochMs);
        Transition(MatchState.Active, "countdown expired. Match live");
        MatchStarted?.Invoke();
    }

    public void HandleMatchStart(S2C_MatchStartPayload p)
    {
        // A match.start for another match, or one arriving outside Countdown, is ignored. Its
        // StartAt replaces the value taken from match.found.
        if (State != MatchState.Countdown || p.MatchId != MatchId) return;
        StartConfirmed = true;
        // Update to the authoritative server timestamp
        long oldStartAt = StartAtEpochMs;
        StartAtEpochMs = p.StartAt;
        Logger.Log(LogLevel.Info, "CelesteRanked",
            $"[FSM] match.start received: startAt updated from {oldStartAt} -> {p.StartAt} (in {p.StartAt - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}ms)");
    }

    public void HandleOpponentProgress(S2C_OpponentProgressPayload p)
    {
        if (p.MatchId != MatchId) return;
        // Reported room counts are floored at 1. Example: a report of 0 shows as 1.
        OpponentRooms = Math.Max(p.RoomsCompleted, 1);
        OpponentDeaths = p.Deaths;
        OpponentStrawberries = p.Strawberries;
    }

    public void HandleOpponentFinished(S2C_OpponentFinishedPayload p)
    {
        if (p.MatchId != MatchId) return;
        OpponentFinishedAt = p.TimeMs;
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[FSM] Opponent finished in {p.TimeMs}ms");
    }

    public void HandleOpponentDisconnected(S2C_OpponentDisconnectedPayload p)
    {
        if (p.MatchId != MatchId) return;
        OpponentDisconnected = true;
        OpponentDisconnectGraceSeconds = p.GraceSeconds;
        OpponentDisconnectedAtLocal = DateTimeOffset.UtcNow;
        Logger.Log(LogLevel.Info, "CelesteRanked",
            $"[FSM] Opponent disconnected. {p.GraceSeconds}s to reconnect before forfeit");
    }

    public void HandleOpponentReconnected(S2C_OpponentReconnectedPayload p)
    {
        if (p.MatchId != MatchId) return;
        OpponentDisconnected = false;
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[FSM] Opponent reconnected");
    }

    public void HandleDrawOffered(S2C_DrawOfferedPayload p)
    {
        if (p.MatchId != MatchId) return;
        DrawOfferState = DrawOfferState.ReceivedFromOpponent;
        AddSystemMessage((OpponentName ?? "Opponent") + " offered a draw. Type /accept or /reject");
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[FSM] Opponent offered a draw");
    }

    public void HandleDrawDeclined(S2C_DrawDeclinedPayload p)
    {
        if (p.MatchId != MatchId) return;
        DrawOfferState = DrawOfferState.None;
        AddSystemMessage((OpponentName ?? "Opponent") + " declined your draw offer");
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[FSM] Opponent declined the draw offer");
    }

    public bool TryOfferDraw()
    {
        if (State != MatchState.Active || DrawOfferState != DrawOfferState.None) return false;
        DrawOfferState = DrawOfferState.SentByMe;
        return true;
    }

    public bool TryRespondToDraw()
    {
        if (State != MatchState.Active || DrawOfferState != DrawOfferState.ReceivedFromOpponent) return false;
        DrawOfferState = DrawOfferState.None;
        return true;
    }

    public void HandleChatMessage(S2C_ChatMessagePayload p)
    {
        // The null check on p.MatchId is needed because MatchId is null outside a match. Without
        // it, a chat with no match id would compare equal and be added to the history.
        if (p.MatchId is null || p.MatchId != MatchId) return;
        _chatHistory.Add(new global::Celeste.Mod.CelesteRanked.Net.ChatMessage(p.PlayerId, p.Username, p.Text, p.SentAt, IsSystem: false));
        if (_chatHistory.Count > MaxChatHistory) _chatHistory.RemoveAt(0);
    }

    public void HandleProfileData(S2C_ProfileDataPayload p)
    {
        if (p.PlayerId != PlayerId) return;
        PlayerElo = p.Elo;
        PlayerTier = p.Tier;
        PlayerSubTier = p.SubTier;
        PlayerRank = p.Rank;
        PlacementMatchesRemaining = p.PlacementMatchesRemaining;
    }

    // The server's result for the current match. Mirrors the new profile values, moves to Results
    // and raises MatchEnded.
    public void HandleMatchOver(S2C_MatchOverPayload p)
    {
        // A match.over for any match other than the current one is ignored, which includes a stale
        // one after MatchId was cleared.
        if (p.MatchId != MatchId) return;

        // Update local profile. The server already applied the delta, we're mirroring
        PlayerElo = p.YourEloAfter;
        PlayerTier = p.YourTierAfter;
        PlayerSubTier = p.YourSubTierAfter;
        PlayerRank = p.YourRankAfter;
        // A non-null YourEloAfter means the player is ranked, so no placement matches remain.
        if (p.YourEloAfter != null)
            PlacementMatchesRemaining = 0;
        DrawOfferState = DrawOfferState.None;

        if (p.MapCode is not null && p.MapCode != MapCode)
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[FSM] mapCode mismatch: client={MapCode} server={p.MapCode}");

        Transition(MatchState.Results,
            $"match over, ELO change={p.EloDelta:+#;-#;0}, mapCode={MapCode}");
        MatchEnded?.Invoke(p);
    }

    // Leaves the results screen back to the lobby. Ignored outside Results.
    public void AcknowledgeResult()
    {
        if (State == MatchState.Results)
            Transition(MatchState.Idle, "result acknowledged");
    }

    // Called from the room-transition hook with the room's name. Returns true iff this was a NEW
    // visit (player hasn't been here before). Backtracking into a previously-visited room returns
    // false so it doesn't double-count.

    public bool RecordRoomTransition(string roomName, int totalRooms)
    {
        // IsRacing also holds while disconnected mid-race, so rooms entered during a drop still
        // count.
        if (!IsRacing) return false;
        // This overwrites TotalRooms on every call, including backtracks, so a value from
        // SetTotalRooms is replaced by the next transition.
        TotalRooms = totalRooms;
        // HashSet.Add returns false for a room already in the set, so only the first visit raises
        // RoomsCompleted.
        bool isNew = _visitedRooms.Add(roomName);
        if (isNew) RoomsCompleted++;
        Logger.Log(LogLevel.Debug, "CelesteRanked",
            $"[FSM] Room -> {roomName} ({RoomsCompleted}/{TotalRooms})");
        return isNew;
    }

    public void RecordDeath()
    {
        if (!IsRacing) return;
        Deaths++;
    }

    public void RecordStrawberry()
    {
        if (!IsRacing) return;
        Strawberries++;
    }

    // Self-forfeit. Transitions into Finishing so the local report lands on the server as a
    // forfeit rather than a void.
    public void RecordForfeit()
    {
        if (State != MatchState.Active) return;
        FinishingStartedAt = DateTimeOffset.UtcNow;
        Transition(MatchState.Finishing, "forfeit");
    }

    // Called by the mod when the local player leaves the live match level (Countdown / Active /
    // Finishing). The match is cleared locally and a blocking notice is queued.
    // ForcedForfeitWasLive records whether the race had started at the moment of the exit, so the
    // notice reflects what actually happened.
    public bool ForcedForfeitWasLive { get; private set; }

    public void RecordForcedForfeit(bool wasLive)
    {
        // Outside Countdown, Active and Finishing this returns without touching any state or the
        // notice.
        bool ForcedForfeitPhase = State is MatchState.Countdown or MatchState.Active or MatchState.Finishing;
        if (!ForcedForfeitPhase) return; // nothing live to forfeit (e.g. map select before a match is found)

        // Leaving Countdown, Active or Finishing for Idle makes Transition end the race in
        // RoomSkip.
        MatchId = null;
        DrawOfferState = DrawOfferState.None;
        ResetRunStats();
        PendingForcedForfeitNotice = true;
        ForcedForfeitWasLive = wasLive;
        Transition(MatchState.Idle, wasLive
            ? "left the level while match was live. forced forfeit"
            : "left the level before the race started. abandoned");
    }

    // Consumes the pending forced-forfeit notice. Returns true if there was one to show (caller then renders
    // a blocking notice). Cleared on read so it only ever fires once.
    public bool ConfirmForcedForfeitNotice()
    {
        if (!PendingForcedForfeitNotice) return false;
        PendingForcedForfeitNotice = false;
        return true;
    }

    // Records a room split while racing, in arrival order, with the death count at that point.
    public void RecordRoomSplit(string roomName, long timeMs)
    {
        if (!IsRacing) return;
        RoomSplits.Add(new RoomSplit(roomName, timeMs, Deaths));
    }

    // Set when the player finishes the level while disconnected mid-match (see RecordLevelComplete).
    // Cleared on reconnect or by ConfirmFinishedWhileDisconnectedNotice.
    public bool FinishedWhileDisconnected { get; private set; }

    // True iff a race is in progress, including one paused by a disconnect.
    public bool IsRacing => State == MatchState.Active ||
                            (State == MatchState.Disconnected && WasMidMatchWhenDisconnected && _stateBeforeDisconnect == MatchState.Active);

    // True iff the WS dropped while the results screen was showing.
    public bool DisconnectedOnResults =>
        State == MatchState.Disconnected && WasMidMatchWhenDisconnected
        && _stateBeforeDisconnect == MatchState.Results;

    public void ConfirmFinishedWhileDisconnectedNotice()
    {
        FinishedWhileDisconnected = false;
    }

    public int GraceSecondsRemaining
    {
        get
        {
            // This returns 0 in any state other than Disconnected. Elapsed seconds are truncated,
            // so 12.9 s elapsed of a 60 s grace shows 48.
            if (State != MatchState.Disconnected || DisconnectedAtlocal == default) return 0;
            double elapsed = (DateTimeOffset.UtcNow - DisconnectedAtlocal).TotalSeconds;
            return Math.Max(0, ReconnectGraceSecondsConfig - (int)elapsed);
        }
    }

    // Captures IGT at the level-complete hook. Returns the elapsed ms the client will report. Works
    // whether the level-complete arrives while Active (normal path) or while Disconnected mid-match.
    public long? RecordLevelComplete(long sessionTimeTicks)
    {
        // The disconnected path applies only when the drop happened mid-match. Any other phase
        // returns null and records nothing.
        bool disconnectedMidMatch = State == MatchState.Disconnected && WasMidMatchWhenDisconnected;
        if (State != MatchState.Active && !disconnectedMidMatch) return null;
        // Prefer the race clock; fall back to the session ticks if it reads 0.
        long frozen = RaceClock.Freeze();
        long igt = frozen > 0 ? frozen : (sessionTimeTicks / TimeSpan.TicksPerMillisecond);
        FinalTimeMs = igt;
        FinishingStartedAt = DateTimeOffset.UtcNow;
        if (disconnectedMidMatch)
        {
            FinishedWhileDisconnected = true;
            // Don't call Transition(): the FSM is in Disconnected and stays there.
            // Marking the pre-disconnect phase as Finishing lets the reconnect in
            // HandleConnected restore Finishing instead of Active.
            _stateBeforeDisconnect = MatchState.Finishing;
            Logger.Log(LogLevel.Info, "CelesteRanked", $"[FSM] Level complete while disconnected, IGT={igt}ms. Result queued for when reconnect");
            return igt;
        }
        Transition(MatchState.Finishing, $"level complete, IGT={igt}ms");
        return igt;
    }

    // Set when entering Finishing. If match.over never arrives, CheckFinishingTimeout kicks the player
    // back to Idle so they don't stay stuck in Finishing and miss the next match.found.
    public DateTimeOffset? FinishingStartedAt { get; private set; }

    // Recover the player out of the Finishing state. Used by the server-rejected and watchdog paths.
    private bool RecoverFromFinishing(string reason)
    {
        if (State != MatchState.Finishing) return false;
        FinishingStartedAt = null;
        MatchId = null;
        DrawOfferState = DrawOfferState.None;
        Transition(MatchState.Idle, reason);
        return true;
    }

    // Polled from the game loop while the FSM is in Finishing. After FinishingTimeoutSeconds without
    // a match.over, clear MatchId and return to Idle. Returns true on kick so the caller can show a notice.
    public bool CheckFinishingTimeout()
    {
        if (State != MatchState.Finishing || FinishingStartedAt is null) return false;
        double elapsed = (DateTimeOffset.UtcNow - FinishingStartedAt.Value).TotalSeconds;
        if (elapsed < FinishingTimeoutSeconds) return false;
        return RecoverFromFinishing($"Finishing timeout. No match.over after {FinishingTimeoutSeconds}s");
    }

    // The server rejected the reported result, so leave Finishing right away.
    public bool RecoverFromFinishingError(string code, string message)
    {
        return RecoverFromFinishing($"match.result error: {code} - {message}");
    }

    // Once the reconnect grace has run out locally while disconnected mid-match, assume the server
    // forfeited the match and return to Idle.
    public bool CheckDisconnectForfeitTimeout()
    {
        if (State != MatchState.Disconnected || !WasMidMatchWhenDisconnected) return false;
        // This uses the grace value from the last connected payload, measured on the local clock
        // from the moment of the drop.
        if ((DateTimeOffset.UtcNow - DisconnectedAtlocal).TotalSeconds < ReconnectGraceSecondsConfig) return false;

        WasMidMatchWhenDisconnected = false;
        MatchId = null;
        DrawOfferState = DrawOfferState.None;
        ResetRunStats();
        Transition(MatchState.Idle, $"reconnect grace ({ReconnectGraceSecondsConfig}s) expired locally. Assuming forfeit");
        return true;
    }

    // Player confirmed leaving the disconnect screen after the WS dropped while queuing.
    public bool ConfirmDisconnectExit()
    {
        // This only applies after a queue drop. A mid-match drop is left to
        // CheckDisconnectForfeitTimeout or the reconnect.
        if (State != MatchState.Disconnected || !WasQueuingWhenDisconnected) return false;
        WasQueuingWhenDisconnected = false;
        Transition(MatchState.Idle, "player confirmed exit after disconnect while queuing");
        return true;
    }

    // Player acknowledged the queue-dropped notice. Clears the pending one-shot flag.
    public void ConfirmQueueDropNotice()
    {
        PendingQueueDropNotice = false;
    }

    // ---------------------------------------------------------------- queue actions

    // Called by the UI when the player confirms Ranked. Returns whether we're allowed to send queue.join.
    public bool TryJoinQueue()
    {
        if (State != MatchState.Idle) return false;
        // Queueing is refused outright on a version mismatch, because a match would start with the
        // wrong pool or config.
        if (VersionMismatch)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[FSM] Refusing to queue. {VersionMismatchDetail}");
            return false;
        }
        QueueStartedAt = DateTimeOffset.UtcNow;
        Transition(MatchState.Queuing, "joining queue");
        return true;
    }

    // Restart the queue wait clock in place without leaving the queue. No-op outside the queue.
    public void RestartQueueClock()
    {
        if (State == MatchState.Queuing) QueueStartedAt = DateTimeOffset.UtcNow;
    }

    public bool TryLeaveQueue()
    {
        if (State != MatchState.Queuing) return false;
        // QueueStartedAt is cleared so a wait clock shown in the lobby does not keep running after
        // the player leaves the queue.
        QueueStartedAt = null;
        Transition(MatchState.Idle, "left queue");
        return true;
    }

    // Self-abandon a match that hasn't started yet. Cancels generation and drops back to Idle locally.
    public bool TryAbandonMatch()
    {
        if (State != MatchState.Generating && State != MatchState.Countdown) return false;
        MatchId = null;
        MatchFoundAt = null;
        // Pending generation is cancelled so a map finishing later cannot call HandleMapReady into
        // the next match.
        GenerationFlow.Instance.CancelPendingGeneration();
        Transition(MatchState.Idle, "abandoned match");
        return true;
    }

    public void HandleMatchAbandoned(S2C_MatchAbandonedPayload p)
    {
        if (State != MatchState.Generating && State != MatchState.Countdown) return;
        MatchId = null;
        MatchFoundAt = null;
        GenerationFlow.Instance.CancelPendingGeneration();
        // The wait clock restarts because the server put the player back into a fresh queue.
        QueueStartedAt = DateTimeOffset.UtcNow;
        PendingAbandonedNotice = true;
        Transition(MatchState.Queuing, "opponent abandoned match. Requeued");
    }

    // Consumes the pending abandon notice. Returns true if there was one to show and the caller
    // should render a blocking notice instead of silently requeuing.
    public bool ConfirmAbandonedNotice()
    {
        if (!PendingAbandonedNotice) return false;
        PendingAbandonedNotice = false;
        return true;
    }

    public void HandleMatchVoid(S2C_MatchVoidPayload p)
    {
        // Only a void for our own current match applies.
        if (p.MatchId != MatchId) return;
        MatchId = null;
        MatchFoundAt = null;
        GenerationFlow.Instance.CancelPendingGeneration();
        DrawOfferState = DrawOfferState.None;
        ResetRunStats();

        // The server's void reason crosses the wire as a bare string. Anything outside the known
        // vocabulary reads as a server-side problem, unless an admin reason was given.
        PendingVoidReason = p.Reason switch
        {
            "timeout" => VoidReason.Timeout,
            "both_disconnected" => VoidReason.BothDisconnected,
            "admin" => VoidReason.Admin,
            _ when !string.IsNullOrEmpty(p.AdminReason) => VoidReason.Admin,
            _ => VoidReason.ServerError,
        };
        PendingVoidAdminReason = p.AdminReason;
        Transition(MatchState.Idle, "match voided by server (reason=" + p.Reason + ")");
    }

    // Player acknowledged the void notice. The FSM is already back at Idle, so just clear the
    // one-shot flag so the screen doesn't re-fire on the next menu frame.
    public bool ConfirmVoidExit()
    {
        // This returns false when nothing is pending, so the caller knows no screen was showing.
        if (PendingVoidReason == VoidReason.None) return false;
        PendingVoidReason = VoidReason.None;
        PendingVoidAdminReason = null;
        return true;
    }

    /// Reason a match was voided. None means nothing pending. The other values are
    /// surfaced as a blocking confirm screen.

    public enum VoidReason { None, Timeout, BothDisconnected, Admin, ServerError,
        ServerVoided, ForfeitedWhileAway, ResolvedWhileAway, NoLongerLive } // see the HandleConnected no-active-match branch
    public VoidReason PendingVoidReason { get; private set; } = VoidReason.None;
    public string PendingVoidAdminReason { get; private set; } = null;

    // Caller can set this if it knows the room count better. Non-positive values are ignored.
    public void SetTotalRooms(int total)
    {
        // Zero or negative totals are ignored, so a failed room count cannot wipe the known total.
        if (total > 0) TotalRooms = total;
    }

    private void ResetRunStats()
    {
        // The chat history and draw state are cleared here too, so every path that resets run
        // stats also empties the chat.
        RoomSkip.Reset();
        RoomsCompleted = 0;
        TotalRooms = 0;
        _visitedRooms.Clear();
        StartRoomName = null;
        Deaths = 0;
        Strawberries = 0;
        MatchStartedAt = 0;
        RoomSplits.Clear();
        FinalTimeMs = 0;
        OpponentRooms = 0;
        OpponentDeaths = 0;
        OpponentStrawberries = 0;
        OpponentFinishedAt = null;
        OpponentDisconnected = false;
        DrawOfferState = DrawOfferState.None;
        _chatHistory.Clear();
    }

    // Every phase transition flows through here, so it is the single logging choke point.
    private void Transition(MatchState next, string reason)
    {
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[FSM] {State} -> {next} ({reason})");
        // End the race only for a match leaving actual play, never one leaving Disconnected:
        // there the match may still be recoverable.
        if ((State is MatchState.Countdown or MatchState.Active or MatchState.Finishing)
            && (next is MatchState.Idle or MatchState.Queuing or MatchState.Finishing or MatchState.Results))
        {
            DrawOfferState = DrawOfferState.None;
            RoomSkip.EndRace();
        }
        // State is assigned last, so the log line and the guard above both read the phase being
        // left.
        State = next;
    }

    private readonly HashSet<string> _visitedRooms = new();

    /// Cap chat history in memory so a long match doesn't grow unbounded.
    private const int MaxChatHistory = 100;

    /// How long a match can sit in the Finishing state before the client gives up waiting for the
    /// server's match.over and returns to Idle.
    public const int FinishingTimeoutSeconds = 20;
}
