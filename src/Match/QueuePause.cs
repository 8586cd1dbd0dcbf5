/*
 * Mirrors a session flag, toggled in the queue room, onto the server queue: Tick, called
 * repeatedly, sends a queue leave when the flag turns on and a queue join when it turns off, then
 * waits up to 10 seconds for that change to be acknowledged before reading the flag again.
 * TakeLeaveAck and TakeResume consume the pending acknowledgement. While unpaused it polls queue
 * stats every 10 seconds, and OnQueueStats leaves the queue after two consecutive replies saying
 * the client is not queued. Outside the Queuing state all pause state is reset, and a player left
 * in the queue room is kicked after a second.
 */
using System;
using Celeste.Mod.CelesteRanked.Navigation;
using Celeste.Mod.CelesteRanked.Replay.Playback;

namespace Celeste.Mod.CelesteRanked.Match;

// Pausing from the queue room button leaves the server's queue; unpausing rejoins it.
// After 90 minutes paused, the player is kicked from the queue room.
public static class QueuePause
{
    public const string Flag = "pause_queue";
    private static readonly TimeSpan MaxPaused = TimeSpan.FromMinutes(90);
    private const string WaitingRoomPrefix = "queue-waiting-";

    /// <summary>
    /// The last flag value acted on; Tick compares the session flag against it, so only a change
    /// sends a message.
    /// </summary>
    public static bool Paused { get; private set; }
    /// <summary>
    /// Set by StartInGym; while it is true, reaching a room whose name starts with
    /// WaitingRoomPrefix clears both it and the flag, so the next transition is an unpause.
    /// </summary>
    private static bool _leaveGymToResume;
    public static bool InGym => _leaveGymToResume;
    private static DateTime? _pausedSince;
    private static bool _awaitingAck;
    private static DateTime _ackSentAt;
    private static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(10);
    private static DateTime _nextQueueCheck;
    private static readonly TimeSpan QueueCheckEvery = TimeSpan.FromSeconds(10);
    private static int _notQueuedReplies;
    private static DateTime? _strandedSince;

    /// <summary>
    /// Returns true at most once per pending leave while paused, and clears the wait so that a
    /// later Tick reads the flag again.
    /// </summary>
    public static bool TakeLeaveAck()
    {
        if (!_awaitingAck || !Paused) return false;
        _awaitingAck = false;
        return true;
    }

    public static void StartInGym()
    {
        Paused = true;
        _pausedSince = DateTime.UtcNow;
        _leaveGymToResume = true;
    }

    private static bool _resuming;

    /// <summary>
    /// Returns whether the last transition was a resume, clearing both that and any pending
    /// acknowledgement.
    /// </summary>
    public static bool TakeResume()
    {
        bool r = _resuming;
        _awaitingAck = false;
        _resuming = false;
        return r;
    }
    private static void Reset()
    {
        Paused = false;
        _awaitingAck = false;
        _pausedSince = null;
        _leaveGymToResume = false;
        _resuming = false;
    }

    public static void Tick()
    {
        MatchFsm? fsm = CelesteRankedModule.Match;
        var session = (Monocle.Engine.Scene as global::Celeste.Level)?.Session;
        bool roomIsQueue = QLWaitingRoom.IsQueue(session);
        if (fsm is not { State: MatchState.Queuing })
        {
            // Leaving the Queuing state drops any pause, so a later queue starts unpaused.
            if (Paused || _leaveGymToResume) Reset();
            // In the queue room while the FSM isn't queuing (or there is no match):
            // after a second of that, leave the room.
            bool stranded = roomIsQueue && fsm?.State is not (MatchState.Disconnected or MatchState.Generating or MatchState.Countdown);
            // Keeps the first timestamp while stranded, and any non-stranded Tick clears it, so
            // the second must be continuous; a null fsm in the queue room counts as stranded.
            _strandedSince = stranded ? _strandedSince ?? DateTime.UtcNow : null;
            if (_strandedSince is { } since && DateTime.UtcNow - since > TimeSpan.FromSeconds(1))
            {
                _strandedSince = null;
                OverworldNavigation.KickFromQueueRoom("Not in queue anymore");
            }
            return;
        }
        _strandedSince = null;
        if (!roomIsQueue) return; // in test-run room so ignore for now
        if (Paused && _pausedSince is { } since2 && DateTime.UtcNow - since2 > MaxPaused)
        {
            OverworldNavigation.KickFromQueueRoomCauseIdleTooLong();
            return;
        }
        // While unpaused, periodically ask the server whether we're still queued (see OnQueueStats).
        if (!Paused && !_awaitingAck && DateTime.UtcNow >= _nextQueueCheck)
        {
            _nextQueueCheck = DateTime.UtcNow + QueueCheckEvery;
            CelesteRankedModule.Client?.SendQueueStatsRequest();
        }
        if (_leaveGymToResume && session.Level.StartsWith(WaitingRoomPrefix)) { _leaveGymToResume = false; session.SetFlag(Flag, false); }
        // Within 10 seconds of sending a leave or join, flag changes wait; after that the wait is
        // dropped even without an acknowledgement.
        if (_awaitingAck && DateTime.UtcNow - _ackSentAt < AckTimeout) return; // answer transition first
        _awaitingAck = false;
        bool pausedFlag = session.GetFlag(Flag);
        // Example: the flag turns true while Paused is false, so a leave is sent, _pausedSince is
        // stamped and flag checks pause for up to 10 seconds.
        if (pausedFlag == Paused) return;
        Paused = pausedFlag;
        _awaitingAck = true;
        _ackSentAt = DateTime.UtcNow;
        if (Paused)
        {
            CelesteRankedModule.Client?.SendQueueLeave();
            _pausedSince = DateTime.UtcNow;
            Logger.Log(LogLevel.Info, "CelesteRanked", "[Queue] Paused from the queue room button");
        }
        else
        {
            _resuming = true;
            _pausedSince = null;
            // A missing Elo is sent as 0.
            CelesteRankedModule.Client?.SendQueueJoin(fsm.PlayerElo ?? 0);
            fsm.RestartQueueClock(); // resumed count starts over
            Logger.Log(LogLevel.Info, "CelesteRanked", "[Queue] Unpaused, rejoining");
        }
    }

    // only reacts while the client is actually in the queue.
    public static void OnQueueStats(global::Celeste.Mod.CelesteRanked.Net.S2C_QueueStatsPayload p)
    {
        MatchFsm? fsm = CelesteRankedModule.Match;
        // Only an explicit false counts; a null or true reply, or any state where the client is
        // not expected to be queued, resets the counter.
        if (p.InQueue != false
            || fsm?.State != MatchState.Queuing
            || Paused || _awaitingAck
            || !QLWaitingRoom.IsQueue((Monocle.Engine.Scene as global::Celeste.Level)?.Session))
        {
            _notQueuedReplies = 0;
            return;
        }
        if (++_notQueuedReplies < 2) return; // tolerance: one mistimed reply is noise, two is the server restarted
        _notQueuedReplies = 0;
        Logger.Log(LogLevel.Warn, "CelesteRanked", "[Queue] uh oh... server says not queued. leaving queue room");
        fsm.TryLeaveQueue();
    }
}
