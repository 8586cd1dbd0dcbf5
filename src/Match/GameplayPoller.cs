/*
 * Hooks Monocle's per-frame input and engine updates to drive the ranked match and lobby logic
 * around the game's own update. OnEngineUpdate runs guards and recovery checks before calling
 * orig, so a scene swap, blocked editor or frozen player takes effect in the same frame. After
 * orig it ticks networking, replays, UI, countdowns and lobby timing, all seeing the updated
 * state. Private bool fields remember that a one-shot action already ran, so a lockout, forfeit or
 * map-over cleanup fires once and re-arms when its condition clears.
 */
using System;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Diagnostics;
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.Guards;
using Celeste.Mod.CelesteRanked.Interop;
using Celeste.Mod.CelesteRanked.LiveGhost;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.Patches;
using Celeste.Mod.CelesteRanked.Replay;
using Celeste.Mod.CelesteRanked.Replay.Playback;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using Celeste.Mod.CelesteRanked.UI;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.Match;

public static class GameplayPoller
{
    /// <summary>
    /// Set once the debug-mode lockout has run, and cleared whenever debug mode is off or this is
    /// not a ranked instance, so the lockout runs once per detection.
    /// </summary>
    private static bool _debugModeHandled;

    /// <summary>
    /// Holds the result of the last scene-exit forfeit attempt. It is cleared outside a match or
    /// when back in a level, so at most one forfeit is sent per time away from the level.
    /// </summary>
    private static bool _sceneExitForfeitSent;

    /// <summary>
    /// Guards the one-time cutscene and sound cleanup for a finished map.
    /// </summary>
    private static bool _mapOverCleanupDone;
    /// <summary>
    /// Records that this class froze the level, so it only unfreezes a level it froze itself.
    /// </summary>
    private static bool _frozeLevel;

    /// <summary>
    /// Lateness limit in milliseconds. Past it, the lobby race clock starts at once from the
    /// countdown start; within it, the clock waits until the player has control.
    /// </summary>
    private const long LateGoMs = 500;

    /// <summary>
    /// Racing state from the previous frame, so the recorder still captures the frame on which
    /// racing ends.
    /// </summary>
    private static bool _wasRacing;

    public static void OnMInputUpdate(On.Monocle.MInput.orig_Update orig)
    {
        // Runs before orig so that input read this frame cannot reach the command console in a
        // ranked instance.
        LockDownInstanceCommands();
        TextInputField.Reassert();
        orig();
    }

    public static void OnEngineUpdate(On.Monocle.Engine.orig_Update orig, Monocle.Engine self, GameTime gameTime)
    {
        // These steps may replace the scene or cancel the pending one, so they must run before
        // orig for the engine to apply the change this frame.
        EnforceNoDebugModeInRankedInstance();
        RecoverStuckFinishingMatch();
        RecoverFromExpiredDisconnectGrace();
        RecoverFromLeftLevelDuringMatch();
        BlockDebugMapDuringActiveMatch(self);
        FreezeOrUnfreezePlayerForPreRace();
        HudVisibility.Poll();
        Cursor.PollFocus();
        KeybindDefaults.PollBindingChanges();
        QueueTierPick.Poll();

        // Everything below runs after the game has updated this frame.
        orig(self, gameTime);

        MuteInBackground.Tick();
        AfkForfeit.Tick();
        RaceIntegrityGuard.UndoPlayerSetExtendedVariants();
        CelesteRankedModule.Client.DrainQueue();
        ReplayManager.Tick();
        DiscordPresence.Tick();
        // The generator is only checked while the generation flow is waiting on it.
        if (GenerationFlow.Instance.Waiting) RankedMapGenerator.Check();
        PollMatchFoundEntry();
        CasualMode.Tick();
        QueuePause.Tick();
        // The client clock offset is passed in so the countdown follows server time rather than
        // local time.
        CelesteRankedModule.Match.TickCountdown(
            CelesteRankedModule.Client.ClockOffsetMs);
        PollLobbyCountdownEntry();
        PollLobbyControl();
        FreezeLevelWhenMapIsOver();
        PlayerPuppet.ReapRetired();
        RaceOverlay.Tick();
        RoomSkip.Tick();
        TickReplayRecordingAndPlayback();
        LiveGhosts.Tick();
    }

    private static void LockDownInstanceCommands()
    {
        if (CelesteRankedModule.IsRankedInstance && Engine.Commands != null) Engine.Commands.Enabled = false;
    }

    private static void EnforceNoDebugModeInRankedInstance()
    {
        // The flag is reset here, so if debug mode is turned on again later the lockout fires
        // again.
        if (!CelesteRankedModule.IsRankedInstance || !RaceIntegrityGuard.IsDebugModeActive())
        {
            _debugModeHandled = false;
            return;
        }
        if (_debugModeHandled) return;
        // While a loader or LevelEnter scene is active the flag stays unset, so the check simply
        // repeats on a later frame.
        if (Engine.Scene is OverworldLoader || Engine.Scene is LevelLoader || Engine.Scene is LevelEnter) return;
        _debugModeHandled = true;
        Logger.Log(LogLevel.Warn, "CelesteRanked", "[Guard] Debug mode detected in ranked instance. Locking out.");
        RaceIntegrityGuard.DisableDebugMode();
        // Only a match in Countdown, Active or Finishing is forfeited. MatchActions chooses
        // between forfeit and abandon.
        if (CelesteRankedModule.Match.State is MatchState.Countdown or MatchState.Active or MatchState.Finishing)
            MatchActions.ForceForfeitDueToSceneExit();
        if (CelesteRankedModule.Lobby.InLobby)
        {
            CelesteRankedModule.Client?.SendLobbyLeave();
            CelesteRankedModule.Lobby.Reset();
        }

        // The level is unpaused before the scene is replaced with a main-menu overworld loader,
        // and the notice flag is raised after it.
        if (Engine.Scene is Level lvl) lvl.Paused = false;
        CelesteRankedModule.ReturnToRanked = true;
        Engine.Scene = new OverworldLoader(Overworld.StartMode.MainMenu, null);
        CelesteRankedModule.ShowDebugModeLockedNotice = true;
    }

    private static void RecoverStuckFinishingMatch()
    {
        // On a finishing timeout the player is told and, if still in a level, sent back to the
        // main menu. Outside a level only the message is shown.
        if (CelesteRankedModule.Match.CheckFinishingTimeout())
        {
            CrashReporter.Report("match-finishing-timeout",
                new Exception("match.over never arrived within 20s"), false);
            ServerEventHandlers.AddSystemChatMessage("Failed to submit your match result. You can queue again.");
            if (Engine.Scene is Level lvl)
            {
                lvl.Paused = false;
                CelesteRankedModule.ReturnToRanked = true;
                Engine.Scene = new OverworldLoader(Overworld.StartMode.MainMenu, null);
            }
        }
    }

    private static void RecoverFromExpiredDisconnectGrace()
    {
        // Read before the timeout check, so the message reflects the value as it was before that
        // call runs.
        bool wasResults = CelesteRankedModule.Match.DisconnectedOnResults;
        if (!CelesteRankedModule.Match.CheckDisconnectForfeitTimeout()) return;
        ServerEventHandlers.AddSystemChatMessage(wasResults
            ? "Lost connection. Your match result was already saved."
            : "Lost by forfeit due to disconnect. You can queue again.");
        if (Engine.Scene is Level lvl)
        {
            lvl.Paused = false;
            CelesteRankedModule.ReturnToRanked = true;
            Engine.Scene = new OverworldLoader(Overworld.StartMode.MainMenu, null);
        }
    }

    private static void RecoverFromLeftLevelDuringMatch()
    {
        var s = CelesteRankedModule.Match.State;
        bool inMatch = s is MatchState.Countdown or MatchState.Active or MatchState.Finishing;
        if (!inMatch)
        {
            _sceneExitForfeitSent = false;
            return;
        }
        // While Finishing, a LevelExit scene also counts as in the level, so the end-of-level exit
        // is not treated as leaving.
        bool inLevel = Engine.Scene is Level or LevelLoader or LevelEnter
            || (s == MatchState.Finishing && Engine.Scene is LevelExit);
        if (inLevel)
        {
            _sceneExitForfeitSent = false;
            return;
        }
        if (_sceneExitForfeitSent) return;
        // The flag takes the call's return value. If nothing was sent, for example with no match
        // id, the attempt repeats next frame.
        _sceneExitForfeitSent = MatchActions.ForceForfeitDueToSceneExit();
    }

    private static void BlockDebugMapDuringActiveMatch(Monocle.Engine self)
    {
        // Pointing nextScene back at the current scene cancels a pending switch to the map editor
        // before orig can apply it.
        if (CelesteRankedModule.Match.State is MatchState.Active or MatchState.Finishing)
            if (Engine.NextScene is global::Celeste.Editor.MapEditor)
            {
                self.nextScene = Engine.Scene;
                Logger.Log(LogLevel.Info, "CelesteRanked", "[Match] Blocked debug map during active match");
            }
    }

    private static void FreezeOrUnfreezePlayerForPreRace()
    {
        // During non-practice replay playback the player is left alone, so playback stays in
        // control of it.
        if (ReplayPlayer.IsPlaying && !ReplayPlayer.InPractice) return;
        if (CelesteRankedModule.Match.State == MatchState.Countdown)
        {
            if (Engine.Scene is Level level)
            {
                global::Celeste.Player player = level.Tracker.GetEntity<global::Celeste.Player>();
                if (player != null)
                {
                    // The player stops updating during the countdown. Its hair is updated by hand
                    // so it keeps following the frozen player.
                    player.Active = false;
                    player.UpdateHair(true);
                    player.Hair.AfterUpdate();
                }
            }

            return;
        }

        // Outside the countdown the player is set active every frame.
        if (Engine.Scene is Level currentLevel)
        {
            global::Celeste.Player? player = currentLevel.Tracker.GetEntity<global::Celeste.Player>();
            if (player != null) player.Active = true;
        }
    }

    private static void PollMatchFoundEntry()
    {
        var f = GenerationFlow.Instance;
        // Entering the generated area needs the flow ready, a match found, no watch flow waiting,
        // state Generating with a match id, and at least 10 seconds since the match was found.
        if (!f.Ready || CelesteRankedModule.Match.MatchFoundAt == null
                     || ReplayManager.IsWatchWaiting) return;
        if (CelesteRankedModule.Match.State != MatchState.Generating
            || CelesteRankedModule.Match.MatchId == null) return;
        if ((DateTimeOffset.UtcNow - CelesteRankedModule.Match.MatchFoundAt.Value).TotalSeconds
            < 10) return;
        // Ready is cleared first, so the area is entered only once.
        f.Ready = false;
        Logger.Log(LogLevel.Info, "CelesteRanked", "[FSM] Entering generated area");
        RankedMapGenerator.EnterGeneratedArea(f.PendingArea);
        CelesteRankedModule.Match.HandleMapReady();
    }

    private static void FreezeLevelWhenMapIsOver()
    {
        if (!(Engine.Scene is Level level)) return;
        // The map counts as over when the lobby stage is MapOver or the match is in Results. While
        // that holds, the level is frozen again every frame.
        bool mapOver = CelesteRankedModule.Lobby.Stage == LobbyFsm.RaceStage.MapOver
                       || CelesteRankedModule.Match.State is MatchState.Results;
        if (mapOver)
        {
            level.Frozen = true;
            _frozeLevel = true;
            if (!_mapOverCleanupDone)
            {
                _mapOverCleanupDone = true;
                StopCutscenesAndDialog(level);
                foreach (global::Celeste.SoundSource src in level.Tracker.GetComponents<global::Celeste.SoundSource>())
                {
                    string ev = src.EventName;
                    // Heart "_get" sound events are kept so the heart jingle finishes; every other
                    // tracked sound source is stopped.
                    if (ev != null && ev.Contains("heart") && ev.EndsWith("_get")) continue;
                    src.Stop();
                }
            }

            // Runs on every map-over frame, not just once, so a heart collection that starts later
            // is still handled.
            EndHeartCollect(level);
            return;
        }

        _mapOverCleanupDone = false;
        if (_frozeLevel)
        {
            _frozeLevel = false;
            // The level is unfrozen only when no replay is playing.
            if (!ReplayPlayer.IsPlaying) level.Frozen = false;
        }
    }

    private static void EndHeartCollect(Level level)
    {
        // In Results after a heart was collected, only the time rate is reset and the collection
        // is left to run. Otherwise any collection in progress is aborted without resuming play.
        if (CelesteRankedModule.HeartCollected
            && CelesteRankedModule.Match.State is MatchState.Results)
        {
            Engine.TimeRate = 1f;
            return;
        }

        HeartCollectAbrort.Abort(level, false);
    }

    internal static void StopCutscenesAndDialog(Level level)
    {
        foreach (global::Celeste.Textbox textbox in level.Entities.FindAll<global::Celeste.Textbox>())
            textbox.RemoveSelf();
        foreach (global::Celeste.CutsceneEntity cutscene in level.Entities.FindAll<global::Celeste.CutsceneEntity>())
            cutscene.RemoveSelf();
        level.InCutscene = false;
        level.SkippingCutscene = false;
    }

    private static void PollLobbyCountdownEntry()
    {
        LobbyFsm lobby = CelesteRankedModule.Lobby;
        // Nothing happens while a lobby exit is pending.
        if (lobby.PendingExitReason != LobbyFsm.ExitReason.None) return;
        GenerationFlow flow = GenerationFlow.Instance;
        // In the Generating stage, the race is entered once local UTC time reaches EnterAtMs.
        // LobbyEnterPending is cleared first so this happens once.
        if (lobby.Stage == LobbyFsm.RaceStage.Generating && flow.LobbyEnterPending &&
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() >= lobby.EnterAtMs)
        {
            flow.LobbyEnterPending = false;
            flow.EnterLobbyRace();
            return;
        }

        // The countdown path also needs a confirmed countdown, a map-ready message already sent,
        // and a Level scene.
        if (lobby.Stage != LobbyFsm.RaceStage.Countdown || !lobby.CountdownConfirmed ||
            !flow.LobbyMapReadySent) return;
        if (!(Engine.Scene is Level level)) return;
        long serverNow = ServerNow;
        if (serverNow < lobby.CountdownStartAtMs) return;
        lobby.MarkRaceActive();
        GameplayHooks.TryStartLobbyRecording(level);
        // Example: countdown start 10000 and server now 10800 gives late 800, above 500, so the
        // clock starts at 800 ms. With server now 10300, late is 300 and PollLobbyControl starts
        // the clock instead.
        long late = serverNow - lobby.CountdownStartAtMs;
        if (late > LateGoMs)
        {
            lobby.ClockStartAtMs = lobby.CountdownStartAtMs;
            RaceClock.Start(late);
            Logger.Log(LogLevel.Debug, "CelesteRanked",
                $"[Lobby] Loaded in {late}ms after GO, clock counts from GO");
        }
        else
        {
            lobby.AwaitingControl = true;
        }
    }

    /// <summary>
    /// Estimated server time is local Unix milliseconds plus the client's clock offset.
    /// </summary>
    private static long ServerNow => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + CelesteRankedModule.Client.ClockOffsetMs;

    private static void PollLobbyControl()
    {
        LobbyFsm lobby = CelesteRankedModule.Lobby;
        if (!lobby.AwaitingControl || lobby.Stage != LobbyFsm.RaceStage.Active) return;
        // Control means an unpaused level, not in a cutscene, with a player that exists and is not
        // time-paused.
        if (!(Engine.Scene is Level level) || level.Paused || level.InCutscene) return;
        global::Celeste.Player? player = level.Tracker.GetEntity<global::Celeste.Player>();
        if (player == null || player.TimePaused) return;
        lobby.AwaitingControl = false;
        // Clamped to zero so the clock never starts before the countdown start. Example: start
        // 10000, server now 10350, so ClockStartAtMs becomes 10350.
        long controlOffset = Math.Max(0L, ServerNow - lobby.CountdownStartAtMs);
        lobby.ClockStartAtMs = lobby.CountdownStartAtMs + controlOffset;
        RaceClock.Start(0L);
        // The offset is capped at int.MaxValue before being cast for the message.
        if (lobby.LobbyId != null)
            CelesteRankedModule.Client.SendLobbyControl(lobby.LobbyId,
                (int)Math.Min(controlOffset, int.MaxValue));
        Logger.Log(LogLevel.Debug, "CelesteRanked", $"[Lobby] In control {controlOffset}ms after go, clock started");
    }

    /// <summary>
    /// A recording is owned by the current match when its id equals the match id, or by the current
    /// lobby map when it equals "lobby:{LobbyId}:{CurrentMapIndex}". Moving to the next map index
    /// makes an older lobby recording stale.
    /// </summary>
    private static bool RecordingStillOwned()
    {
        string? cur = ReplayRecorder.CurrentRecordingId;
        string? matchId = CelesteRankedModule.Match.MatchId;
        if (matchId != null && cur == matchId) return true;
        return CelesteRankedModule.Lobby.LobbyId != null
               && cur == $"lobby:{CelesteRankedModule.Lobby.LobbyId}:{CelesteRankedModule.Lobby.CurrentMapIndex}";
    }

    private static void TickReplayRecordingAndPlayback()
    {
        // A recording that no longer matches the current match or lobby map is stopped.
        if (ReplayRecorder.IsRecording && !RecordingStillOwned())
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Replay] Dropping stale recoding {ReplayRecorder.CurrentRecordingId}");
            ReplayRecorder.StopRecording(false);
        }

        bool isRacing = CelesteRankedModule.Match.IsRacing
                        || CelesteRankedModule.Lobby.Stage == LobbyFsm.RaceStage.Active;
        // Checking _wasRacing lets the recorder capture the frame on which racing stops.
        if (isRacing || _wasRacing)
            if (Engine.Scene is Level levelRec)
            {
                global::Celeste.Player? playerRec = levelRec.Tracker.GetEntity<global::Celeste.Player>();
                if (ReplayRecorder.IsRecording) ReplayRecorder.OnFrameEnd(levelRec, playerRec);
            }

        _wasRacing = isRacing;
        // Playback advances every frame in a Level, after recording, whether or not a race is
        // running.
        if (!ReplayPlayer.IsPlaying) return;
        if (Engine.Scene is Level levelPlay)
            ReplayPlayer.OnFrameEnd(levelPlay, levelPlay.Tracker.GetEntity<global::Celeste.Player>());
    }
}
