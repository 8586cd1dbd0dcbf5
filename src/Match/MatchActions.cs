/*
 * Sends forfeits or abandons for the current match and intercepts the level-exit start. TryForfeit
 * and ForceForfeitDueToSceneExit record the outcome on the match state machine before messaging
 * the server. OnLevelExitBegin returns early without orig to block the exit during practice
 * replays, finishing, results or a finished lobby map. Otherwise it ends casual runs, leaves the
 * queue, forfeits an Active match and stops playback, then lets the exit proceed.
 */
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Replay;
using Celeste.Mod.CelesteRanked.Replay.Playback;

namespace Celeste.Mod.CelesteRanked.Match;

public static class MatchActions
{
    /// <summary>
    /// Only an Active match with an id can be forfeited. A null map code is sent as an empty
    /// string.
    /// </summary>
    public static bool TryForfeit()
    {
        if (CelesteRankedModule.Match.State != MatchState.Active || CelesteRankedModule.Match.MatchId == null)
            return false;
        CelesteRankedModule.Match.RecordForfeit();
        CelesteRankedModule.Client.SendMatchForfeit(CelesteRankedModule.Match.MatchId,
            CelesteRankedModule.Match.MapCode ?? "");
        return true;
    }

    public static bool ForceForfeitDueToSceneExit()
    {
        MatchFsm match = CelesteRankedModule.Match;
        string? matchId = match.MatchId;
        if (matchId == null) return false;
        MatchState state = match.State;
        if (state != MatchState.Countdown && state != MatchState.Active && state != MatchState.Finishing) return false;
        // A countdown left before the server start time becomes an abandon; any later case is a
        // forfeit. Example: start 5000 and server now 4800 during Countdown gives an abandon.
        bool forfeit = state != MatchState.Countdown || CelesteRankedModule.Client.ServerNowMs >= match.StartAtEpochMs;
        string mapCode = match.MapCode ?? "";
        Logger.Log(LogLevel.Warn, "CelesteRanked",
            $"[Match] Left the level while match {matchId} was {state}. Forcing {(forfeit ? "forfeit" : "abandon")}.");
        match.RecordForcedForfeit(forfeit);
        if (forfeit)
            CelesteRankedModule.Client.SendMatchForfeit(matchId, mapCode);
        else
            CelesteRankedModule.Client.SendMatchAbandon(matchId);
        // True means a message was sent, which GameplayPoller uses to avoid sending another.
        return true;
    }

    private static void StopLingeringLevelAudio()
    {
        global::Celeste.Audio.BusStopAll("bus:/gameplay_sfx", true);
        global::Celeste.Audio.BusStopAll("bus:/ui_sfx", true);
    }

    public static void OnLevelExitBegin(On.Celeste.LevelExit.orig_Begin orig, LevelExit self)
    {
        // Leaving a practice replay replaces the level exit entirely, and orig is not called.
        if (ReplayPlayer.InPractice)
        {
            ReplayPlayer.ExitReplay();
            return;
        }
        // Returning without orig blocks the exit while finishing or in results. Leftover gameplay
        // and UI sounds are stopped first.
        if (CelesteRankedModule.Match.State == MatchState.Finishing || CelesteRankedModule.Match.State == MatchState.Results)
        {
            Logger.Log(LogLevel.Info, "CelesteRanked", "[Match] Blocking level exit. Awaiting result screen dismiss");
            StopLingeringLevelAudio();
            return;
        }

        if (CelesteRankedModule.Lobby.Stage == LobbyFsm.RaceStage.MapOver)
        {
            Logger.Log(LogLevel.Info, "CelesteRanked", "[Lobby] Blocking level exit. Awaiting map-finish screen dismiss");
            StopLingeringLevelAudio();
            return;
        }

        // A casual run is ended and the exit continues.
        if (CasualMode.InRun)
        {
            CasualMode.End();
            CelesteRankedModule.ReturnToRanked = true;
        }

        if (CelesteRankedModule.Match.State == MatchState.Queuing)
        {
            Logger.Log(LogLevel.Info, "CelesteRanked", "[Queue] Level exit while queuing. Cancelling queue");
            CelesteRankedModule.Match.TryLeaveQueue();
            CelesteRankedModule.Client.SendQueueLeave();
            CelesteRankedModule.ReturnToRanked = true;
        }

        // An Active match is forfeited here, but the exit still goes ahead through orig below.
        if (CelesteRankedModule.Match.State == MatchState.Active && CelesteRankedModule.Match.MatchId != null)
        {
            Logger.Log(LogLevel.Info, "CelesteRanked", "[Match] Level exit during Active. Sending forfeit");
            CelesteRankedModule.Match.RecordForfeit();
            CelesteRankedModule.Client.SendMatchForfeit(CelesteRankedModule.Match.MatchId,
                CelesteRankedModule.Match.MapCode ?? "");
        }

        // Running playback and any watch flow are stopped before the exit proceeds.
        if (ReplayPlayer.IsPlaying)
        {
            ReplayPlayer.StopPlayback();
            ReplayManager.CancelWatchFlow();
        }
        orig(self);
    }
}
