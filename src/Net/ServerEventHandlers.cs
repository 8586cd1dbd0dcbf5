/*
 * Reacts to server events by updating the shared lobby and match state on CelesteRankedModule,
 * showing notices, chat lines and end screens, and starting or finishing replay recording. Queue
 * refusals and chat blocks become overlays, pending notices or system chat lines. Map parameters
 * go to level generation only when a replay watch is waiting. When a match goes live, room
 * tracking and recording begin in the current level. Match-over and void payloads are accepted
 * only for the current match id; each also closes the match recording, with void and unfinished
 * runs counted as forfeits.
 */
using System;
using System.Collections.Generic;
using Celeste.Mod.CelesteRanked.Diagnostics;
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.Navigation;
using Celeste.Mod.CelesteRanked.Mods;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Replay;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using Celeste.Mod.CelesteRanked.UI;
using Monocle;
using Logger = Celeste.Mod.Logger;
using LogLevel = Celeste.Mod.LogLevel;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>Reactions to server events handled by the connection manager.</summary>
public static class ServerEventHandlers
{
    /// <summary>An exception that reached the top of the stack is logged and reported as a fatal crash.</summary>
    public static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // Exceptions are only reported when this game is the ranked instance; other exceptions and
        // non-Exception objects are ignored.
        if (!CelesteRankedModule.IsRankedInstance) return;
        if (e.ExceptionObject is Exception ex)
        {
            Logger.Log(LogLevel.Error, "CelesteRanked", $"[Fatal] Unhandled exception: {ex}");
            CrashReporter.ReportFatal("unhandled", ex);
        }
    }

    /// <summary>
    /// Acts only on errors answering a queue.join request while the local match is still queuing,
    /// and leaves the queue locally before telling the player.
    /// </summary>
    public static void OnQueueRefused(S2C_ErrorPayload p)
    {
        if (p.InResponseTo != "queue.join") return;

        var match = CelesteRankedModule.Match;
        if (match.State != MatchState.Queuing) return;

        match.TryLeaveQueue();

        Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Queue] Server refused the queue join. {p.Code}: {p.Message}");

        // Any other code, or any code outside the ranked instance, just sends the player out of
        // the queue room with the server's message.
        if (p.Code != "WHITELIST_VIOLATION" || !CelesteRankedModule.IsRankedInstance)
        {
            OverworldNavigation.KickFromQueueRoom(p.Message);
            return;
        }

        var detail = p.Message;
        // For whitelist violations, the mods installed as folders instead of .zip files are listed
        // after the server message.
        var unzippedMods = ModHashReporter.UnzippedMods();
        if (unzippedMods.Count > 0)
            detail += "\nInstalled as folders instead of .zip: " + string.Join(", ", unzippedMods);

        // On the overworld the overlay appears at once; in any other scene the notice and detail
        // are stored on the module as pending values.
        if (Engine.Scene is Overworld overworld)
            overworld.Add(new LockedOverlay("RANKED_NOTICE_QUEUE_BLOCKED", detail));
        else
        {
            CelesteRankedModule.PendingConnectionNotice = "RANKED_NOTICE_QUEUE_BLOCKED";
            CelesteRankedModule.PendingConnectionNoticeDetail = detail;
        }
    }

    public static void OnChatBlocked(S2C_ChatBlockedPayload p)
    {
        // "Your" when the blocked id is the local player, otherwise the username in possessive
        // form.
        string who = p.PlayerId == CelesteRankedModule.Match.PlayerId ? "Your" : p.Username + "'s";
        string how = p.Permanent ? "permanently" : "for the rest of this match";
        AddSystemChatMessage(who + " chat has been blocked " + how + " due to spam");
    }

    /// <summary>Adds a system line to the chat log in whichever of lobby/match this session is in.</summary>
    public static void AddSystemChatMessage(string text)
    {
        if (CelesteRankedModule.Lobby.InLobby) CelesteRankedModule.Lobby.AddSystemMessage(text);
        else CelesteRankedModule.Match.AddSystemMessage(text);
    }

    public static void OnMapParams(S2C_MapParamsPayload p)
    {
        // The map-code check gets the payload first; if it handles it, nothing below runs. An
        // error cancels any pending replay watch lookup.
        if (global::Celeste.Mod.CelesteRanked.Lobby.MapCodeCheck.TryHandle(p)) return;
        if (p.Error is not null)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[CMD] map.params error for {p.Code}: {p.Error}");
            ReplayManager.CancelPendingWatchLookup();
            return;
        }

        Logger.Log(LogLevel.Info, "CelesteRanked",
            $"[CMD] map.params received for {p.Code}: seed={p.Seed}, tier={p.Preset?.Tier}/{p.Preset?.SubTier}");
        // Parameters are only used to build a map for a replay watch in flight; otherwise they are
        // dropped.
        if (!ReplayManager.IsWatchWaiting)
        {
            Logger.Log(LogLevel.Info, "CelesteRanked", $"[CMD] Dropping map.params for {p.Code}. No watch in flight");
            return;
        }
        GenerationFlow.Instance.StartGeneration(p.Seed, p.Preset, GenerationFlow.DecodeBlueprint(p.Blueprint));
    }

    public static void OnMatchLive()
    {
        var match = CelesteRankedModule.Match;

        Logger.Log(LogLevel.Info, "CelesteRanked", "[FSM] startAt reached. Unfreezing player");

        Level currentLevel = Engine.Scene as Level;
        if (currentLevel is not null)
        {
            // Room tracking starts from the room the player is in when the match goes live;
            // without a Level scene, tracking and recording are skipped.
            match.RecordRoomTransition(currentLevel.Session.Level, match.TotalRooms);
            match.SetStartRoom(currentLevel.Session.Level);
            GameplayHooks.SetCurrentRoom(currentLevel.Session.Level);
        }

        if (currentLevel is not null)
        {
            // Missing ids become empty strings, and a missing player name falls back to the player
            // id.
            ReplayRecorder.StartRecording(currentLevel, match.PlayerId ?? "", match.PlayerName ?? match.PlayerId ?? "",
                match.MatchId ?? "", match.MapCode ?? "", match.Seed ?? "");
        }

        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Replay] Recording started. room={currentLevel?.Session.Level ?? ""}");
    }

    public static void OnMatchOver(S2C_MatchOverPayload p)
    {
        // A result for another match shows no results screen; a profile request is sent instead.
        if (p.MatchId != CelesteRankedModule.Match.MatchId)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Match] match.over for {p.MatchId} but current match is {CelesteRankedModule.Match.MatchId ?? "none"}. Skipping results screen");
            CelesteRankedModule.Client.SendProfileRequest(null, null);
            return;
        }
        CelesteRankedModule.Match.HandleMatchOver(p);
        RankUpGym.RecordRankUp(p.RankUp);

        bool isDraw = p.Outcome == "draw";
        // A win needs a non-draw outcome and the winner id to equal the local player id.
        bool won = !isDraw && p.WinnerId == CelesteRankedModule.Match.PlayerId;

        Logger.Log(LogLevel.Info, "CelesteRanked",
            $"[Match] {(isDraw ? "DRAW" : won ? "WIN" : "LOSS")} | ELO {p.EloDelta:+#;-#;0} -> {p.YourEloAfter}");

        ShowEndScreens(p, CelesteRankedModule.Match, isDraw, won);

        // A final time of zero means the local player never finished, so the recording is closed
        // as a forfeit.
        bool countedForLeaderboard = CelesteRankedModule.Match.FinalTimeMs > 0;
        ReplayManager.FinishMatchRecording(CelesteRankedModule.Match.MatchId, forfeit: !countedForLeaderboard);
    }

    internal static void ShowEndScreens(S2C_MatchOverPayload p, MatchFsm match, bool isDraw, bool won)
    {
        Scene scene = Engine.Scene;
        Level level = scene as Level;

        void ShowResult() => MatchHud.ShowResult(p, match, isDraw, won, 1f);

        // not in a level: show the result on the hud directly
        if (level is null)
        {
            ShowResult();
            return;
        }

        // After the results screen, a rank-up screen is shown when the rank is known; dismissing it shows the result on the hud.
        void ShowRankUp()
        {
            RankUp up = p.RankUp;
            // Moonberry matches on tier alone; every other rank needs tier and subtier. With no
            // rank-up or no match the index is -1 and the result goes straight to the hud at scale
            // 1; otherwise the rank-up screen shows it at 0.85 when dismissed.
            int rankIndex = up == null ? -1 : Array.FindIndex(RankIcon.Ladder,
                r => r.tier == up.Tier && (r.tier == "Moonberry" || r.subTier == up.SubTier));
            if (rankIndex < 0) { ShowResult(); return; }
            level.Add(new RankUpScreen(rankIndex, up.FromTier, up.FromSubTier, p.MatchId,
                () => MatchHud.ShowResult(p, match, isDraw, won, 0.85f)));
        }

        string winnerLine;
        if (isDraw) winnerLine = "Draw";
        else
        {
            string winnerName = (won ? match.PlayerName : match.OpponentName) ?? (won ? "You" : "Opponent");
            // A local win uses the local final time if positive, else the server's race time; a
            // loss uses the opponent's finish time, else the race time. For example, won with
            // FinalTimeMs 0 and RaceTimeMs 95000 shows 95000 formatted.
            long? winnerTime = won
                ? (match.FinalTimeMs > 0 ? match.FinalTimeMs : p.RaceTimeMs)
                : (match.OpponentFinishedAt ?? p.RaceTimeMs);
            // Forfeits and missing or non-positive times show the winner's name only.
            winnerLine = p.Forfeit || winnerTime is null or <= 0 ? $"Winner: {winnerName}" : $"Winner: {winnerName} ({TimeFormat.Run(winnerTime.Value)})";
        }

        // The results screen gets ShowRankUp as the step to run after it.
        MatchOverScreen.Show(level, winnerLine, ShowRankUp);
    }

    public static void OnMatchVoid(S2C_MatchVoidPayload p)
    {
        // Voids for any other match id are ignored.
        if (p.MatchId != CelesteRankedModule.Match.MatchId) return;

        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Match] Voided by server (reason={p.Reason})");

        // The recording is closed as a forfeit only if one is still running, before the match
        // state handles the void.
        if (ReplayRecorder.IsRecording)
            ReplayManager.FinishMatchRecording(p.MatchId, forfeit: true);

        CelesteRankedModule.Match.HandleMatchVoid(p);
        AddSystemChatMessage("Your match was ended by the server. You can queue again.");
    }
}
