/*
 * Handles messages from the ranked server and map generation failures by updating the module's
 * shared state (Match, Lobby, SeasonStatus, GenerationFlow, QueuePause) and moving the player or
 * posting chat notices. Queue handlers keep the local queue state matched to the server's replies.
 * Each error handler acts only on its own codes, or on errors answering particular requests, and
 * does nothing for the rest. The generation-failure handler first tries a retry, then clears
 * generation and replay-watch state, and abandons a match that was still generating.
 */
using System;
using Celeste.Mod;
using Celeste.Mod.CelesteRanked.Diagnostics;
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Navigation;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.Replay;
using Celeste.Mod.CelesteRanked.UI;

namespace Celeste.Mod.CelesteRanked;

public partial class CelesteRankedModule : EverestModule
{
    private static void LogServerError(S2C_ErrorPayload p)
    {
        Logger.Log(LogLevel.Warn, "CelesteRanked", $"[WS] Server error: {p.Code} - {p.Message}");
    }

    private static void HandleQueueJoined(S2C_QueueJoinedPayload p)
    {
        // A join confirmed after the local state has left Queuing is undone by sending a leave, so
        // the server does not keep the player queued.
        if (CelesteRankedModule.Match.State != MatchState.Queuing)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Queue] queue.joined arrived while {CelesteRankedModule.Match.State}, just leaving again");
            CelesteRankedModule.Client.SendQueueLeave();
        }
        else
        {
            // When QueuePause.TakeResume reports a resume, the tier pick is told so and navigation
            // to the queue room is skipped.
            bool resuming = QueuePause.TakeResume();
            QueueTierPick.OnQueueJoined(p, resuming);
            if (!resuming)
            {
                OverworldNavigation.OnQueueJoined();
            }
        }
    }

    private static void HandleQueueLeft(S2C_QueueLeftPayload p)
    {
        if (p.Reason == "idle")
        {
            OverworldNavigation.KickFromQueueRoomCauseIdleTooLong();
        }
        else if (p.Reason == "closed")
        {
            OverworldNavigation.KickFromQueueRoom(p.Message ?? "Ranked queue is closed");
        }
        else if (!QueuePause.TakeLeaveAck() && !QueuePause.Paused)
        {
            CelesteRankedModule.Match.TryLeaveQueue();
        }
    }

    private static void HandleAlphaLockedError(S2C_ErrorPayload p)
    {
        if (p.Code == "ALPHA_LOCKED" && CelesteRankedModule.IsRankedInstance)
        {
            CelesteRankedModule.ShowAlphaLockedNotice = true;
        }
    }

    private static void HandleSeasonStatus(S2C_SeasonStatusPayload p)
    {
        // The old restart notice is read before SeasonStatus is replaced, because the change check
        // below compares against it.
        RestartNotice previousRestart = CelesteRankedModule.SeasonStatus?.Restart;
        CelesteRankedModule.SeasonStatus = p;
        // While the queue is paused, a status for which QueueClosedMessage returns text kicks the
        // player out of the queue room.
        if (QueuePause.Paused)
        {
            string text = OuiRanked.QueueClosedMessage(p);
            if (text != null)
            {
                OverworldNavigation.KickFromQueueRoom(text);
            }
        }

        RestartNotice newRestart = p.Restart;
        if (newRestart == null)
        {
            return;
        }

        // A repeated ClosesAt means this restart was already announced. When there was no previous
        // notice, the null compares unequal, so the first notice is always announced.
        if (previousRestart?.ClosesAt == newRestart.ClosesAt)
        {
            return;
        }

        // ClosesAt is Unix milliseconds, shown as a short local time.
        string restartTime = DateTimeOffset.FromUnixTimeMilliseconds(newRestart.ClosesAt).ToLocalTime().ToString("t");
        if (CelesteRankedModule.Lobby.LobbyId != null)
        {
            CelesteRankedModule.Lobby.AddSystemMessage("Server restart planned at " + restartTime + ", we will wait for you to finish current map");
        }

        // The match chat notice is posted only in states where a match is under way.
        switch (CelesteRankedModule.Match.State)
        {
            case MatchState.Generating:
            case MatchState.Countdown:
            case MatchState.Active:
            case MatchState.Finishing:
                ServerEventHandlers.AddSystemChatMessage("Server restart planned at " + restartTime + ", we will wait for you to finish your match");
                break;
        }
    }

    private static void HandleChatModerationError(S2C_ErrorPayload p)
    {
        switch (p.Code)
        {
            case "CHAT_SPAM_WARNING":
            case "CHAT_BANNED":
            case "CHAT_MESSAGE_BLOCKED":
                ServerEventHandlers.AddSystemChatMessage(p.Message);
                break;
        }
    }

    private static void HandleFinishingError(S2C_ErrorPayload p)
    {
        string inResponseTo = p.InResponseTo;
        // Errors answering other requests are ignored, while errors with no InResponseTo still go
        // on.
        if (inResponseTo != null && inResponseTo != "match.result" && inResponseTo != "match.forfeit")
        {
            return;
        }

        // Chat moderation codes belong to HandleChatModerationError and are skipped here.
        switch (p.Code)
        {
            case "CHAT_SPAM_WARNING":
            case "CHAT_BANNED":
            case "CHAT_MESSAGE_BLOCKED":
                return;
        }

        if (CelesteRankedModule.Match.RecoverFromFinishingError(p.Code, p.Message))
        {
            CrashReporter.Report("match-finishing-error", new Exception("match.result error: " + p.Code + " - " + p.Message), false);
            ServerEventHandlers.AddSystemChatMessage("Failed to submit your match result. You can queue again.");
        }
    }

    private static void HandleSeasonBreakError(S2C_ErrorPayload p)
    {
        // Only a SEASON_BREAK that answers no request, and arrives while in a lobby, refuses the
        // round.
        if (p.Code == "SEASON_BREAK" && p.InResponseTo == null && CelesteRankedModule.Lobby.LobbyId != null)
        {
            CelesteRankedModule.Lobby.RoundRefused(p.Message);
        }
    }

    private static void HandleGenerationFailed(Exception ex)
    {
        Logger.Log(LogLevel.Error, "CelesteRanked", $"[Gen] Generation failed: {ex}");
        // When the pool runs out, a retry without exclusions is tried first. If it starts, no
        // state is torn down.
        if (ex is PoolExhaustedError && GenerationFlow.Instance.TryRetryWithoutExclusions())
        {
            return;
        }
        if (GenerationFlow.Instance.LobbyGenerating)
        {
            GenerationFlow.Instance.LobbyGenerating = false;
            ServerEventHandlers.AddSystemChatMessage("Couldnt build map from this lobby map pool.");
        }

        // Read before CancelWatchFlow so the failure text depends on whether a replay was being
        // waited for before cancelling.
        bool isWatchWaiting = ReplayManager.IsWatchWaiting;
        GenerationFlow.Instance.Waiting = false;
        GenerationFlow.Instance.Ready = false;
        ReplayManager.CancelWatchFlow();
        if (isWatchWaiting)
        {
            // A BlueprintMismatch shows its own message, and any other exception gets generic
            // text.
            ReplayManager.PendingWatchFailure = ((!(ex is BlueprintMismatch)) ? "Could not rebuild this replays map" : ex.Message);
        }

        CrashReporter.Report("gen-failed", ex, false);
        if (CelesteRankedModule.Match.State == MatchState.Generating)
        {
            // The id is read before TryAbandonMatch, and the abandon is sent only when the local
            // abandon succeeded.
            string matchId = CelesteRankedModule.Match.MatchId;
            if (matchId != null && CelesteRankedModule.Match.TryAbandonMatch())
            {
                CelesteRankedModule.Client.SendMatchAbandon(matchId);
                OuiRanked.PendingBlockedMessage = "Couldnt build the map :( Match abaandoned";
                OverworldNavigation.ReturnToRankedOverworld();
            }
        }
    }
}
