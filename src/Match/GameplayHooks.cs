/*
 * Connects Celeste's player and level events to three kinds of race: server ranked matches, lobby
 * races and solo casual runs. Most hooks check them in a fixed order (the ranked match first, then
 * an active lobby race, then a casual run) and report to the server only for the first two. The
 * level and player update hooks freeze play during countdowns and holds while keeping the pause
 * menu and hair animation working. The room-load hook detects room changes, starts lobby replay
 * recording and forwards room loads to the replay recorder and player. CurrentRoom tracks the
 * player's room and supplies the previous room for splits.
 */
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.Guards;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.LiveGhost;
using Celeste.Mod.CelesteRanked.Navigation;
using Celeste.Mod.CelesteRanked.Replay.Playback;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using Celeste.Mod.CelesteRanked.UI;
using System;
using System.Linq;

namespace Celeste.Mod.CelesteRanked.Match;

// Hooks into Celeste gameplay for match timing and event tracking.
public static class GameplayHooks
{
    public static string CurrentRoom { get; private set; } = "";

    public static void OnPlayerSpawn(Player self)
    {
        if (CelesteRankedModule.Match.State == MatchState.Countdown)
        {
            // During the countdown, each spawn reads the loaded map's room count. A count of 0
            // means the map data isn't available, and it is not stored.
            int totalRooms = (self.Scene as Level)?.Session.MapData?.Levels?.Count ?? 0;
            if (totalRooms > 0)
            {
                CelesteRankedModule.Match.SetTotalRooms(totalRooms);
                Logger.Log(LogLevel.Debug, "CelesteRanked", $"[FSM] Total rooms from map: {totalRooms}");
            }

            // Only server matches have a MatchId. Each spawn during Countdown sends the ready
            // message with the map's room names.
            if (CelesteRankedModule.Match.MatchId != null)
            {
                string[] rooms = (self.Scene as Level)?.Session.MapData?.Levels?.Select(l => l.Name).ToArray() ?? [];
                Logger.Log(LogLevel.Info, "CelesteRanked", $"[FSM] Level loaded ({rooms.Length} rooms). Sending match.ready");
                CelesteRankedModule.Client.SendMatchReady(CelesteRankedModule.Match.MatchId, rooms);
            }
        }

        // Countdown freeze lives in the player update hook.
    }

    // While frozen, the level itself is not updated, but the pause menu stays usable.
    public static void OnLevelUpdate(On.Celeste.Level.orig_Update orig, Level self)
    {
        // On generated maps (an SID starting with "ranked/"), the hold is applied in the player
        // update hook instead. So the level is only frozen for holds on other maps.
        bool holdingPlayer = CelesteRankedModule.Lobby.PlayerHeld && !IsGeneratedMap(self);
        // Freezing never happens while paused, during replay playback, or in the waiting-room
        // lobby level.
        bool freeze = (CelesteRankedModule.Lobby.LevelFrozen || holdingPlayer)
            && !self.Paused && !ReplayPlayer.IsPlaying && !QLWaitingRoom.IsLobby(self.Session);

        // Unpausing is instant here, so the pause background eases out
        // on its own instead of the engine sliding it away.
        if (CelesteRankedModule.IsRankedInstance && !self.Paused
            && self.HudRenderer is { BackgroundFade: > 0f } hud
            && (freeze || RankedMenus.UnpauseBuffered(self)))
        {
            // Fades the pause background at 8 per second of real time, so a full fade of 1 clears
            // in 1/8 s regardless of the game's time rate.
            hud.BackgroundFade = Monocle.Calc.Approach(hud.BackgroundFade, 0f, 8f * Monocle.Engine.RawDeltaTime);
        }

        if (freeze)
        {
            // wasPaused still being set with no unpause buffered means the menu has just closed on
            // a frozen frame. Because orig is skipped, the pause effects are ended here by hand.
            bool menuWasOpen = self.wasPaused && !RankedMenus.UnpauseBuffered(self);
            if (menuWasOpen)
            {
                self.EndPauseEffects();
            }
            // With orig skipped, pause input is read here. Both buffers are consumed so the same
            // press isn't read again.
            if (self.CanPause && (Input.Pause.Pressed || Input.ESC.Pressed))
            {
                Input.Pause.ConsumeBuffer();
                Input.ESC.ConsumeBuffer();
                self.Pause(0, minimal: false, quickReset: false);
            }

            if (menuWasOpen && !self.Paused)
            {
                // Clearing wasPaused once the menu stays closed keeps the next frozen frame from
                // ending the pause effects again.
                self.wasPaused = false;
            }

            RankedMenus.TickUnpauseTimer(self);

            // Keep the held player's hair updating while the level is frozen.
            if (holdingPlayer)
            {
                Player? player = self.Tracker.GetEntity<Player>();
                if (player != null)
                {
                    player.UpdateHair(applyGravity: true);
                    player.Hair.AfterUpdate();
                }
            }

            // Entity add and remove lists are still flushed, so entities queued while frozen are
            // applied.
            self.Entities.UpdateLists();
            return;
        }

        orig(self);

    }

    private static bool IsGeneratedMap(Level level) =>
        level.Session.Area.SID?.StartsWith("ranked/") ?? false;

    public static void OnPlayerUpdate(On.Celeste.Player.orig_Update orig, Player self)
    {
        if (CelesteRankedModule.Match.State == MatchState.Countdown)
        {
            // The countdown runs the normal update for animation but zeroes speed afterwards, so
            // the player can't move until the match starts.
            orig(self);

            self.Speed = Microsoft.Xna.Framework.Vector2.Zero;
            return;
        }

        // A held player on a generated map only updates its hair.
        if (CelesteRankedModule.Lobby.PlayerHeld && !ReplayPlayer.IsPlaying
            && self.Scene is Level heldLevel && IsGeneratedMap(heldLevel))
        {
            self.UpdateHair(applyGravity: true);
            self.Hair.AfterUpdate();
            return;
        }

        // While the match is finishing or showing results, the update is skipped entirely and
        // speed is zeroed, so the player stays put.
        if (CelesteRankedModule.Match.State == MatchState.Finishing ||
            CelesteRankedModule.Match.State == MatchState.Results)
        {
            self.Speed = Microsoft.Xna.Framework.Vector2.Zero;
            return;
        }

        orig(self);
    }

    public static void OnLevelComplete(Level level)
    {
        // A non-null result means the ranked match took the completion. Only then is the result
        // sent and the heart handled for the match.
        long? igt = CelesteRankedModule.Match.RecordLevelComplete(level.Session.Time);
        if (igt.HasValue)
        {
            Logger.Log(LogLevel.Info, "CelesteRanked",
                $"[Match] Level complete! IGT={igt}ms | " +
                $"rooms={CelesteRankedModule.Match.RoomsCompleted} | " +
                $"deaths={CelesteRankedModule.Match.Deaths} | " +
                $"berries={CelesteRankedModule.Match.Strawberries}");

            // Send result to server - frozen at the moment of completion
            if (CelesteRankedModule.Match.MatchId != null)
            {
                CelesteRankedModule.Client.SendMatchResult(
                    CelesteRankedModule.Match.MatchId,
                    igt.Value,
                    CelesteRankedModule.Match.MapCode ?? "",
                    CelesteRankedModule.Match.Deaths,
                    CelesteRankedModule.Match.Strawberries,
                    CelesteRankedModule.Match.RoomsCompleted,
                    level.Session.Level,
                    RaceClock.FrozenWallMs
                );
            }

            CelesteRankedModule.ShowForCollectedHeart(level);
        }
        else if (CasualMode.Racing)
        {
            CasualMode.Finish(level);
        }
        else if (CelesteRankedModule.Lobby.Stage == LobbyFsm.RaceStage.Active && CelesteRankedModule.Lobby.LobbyId != null)
        {
            Logger.Log(LogLevel.Info, "CelesteRanked",
                $"[Lobby] Map finished! rooms={CelesteRankedModule.Lobby.RoomsCompleted} | " +
                $"deaths={CelesteRankedModule.Lobby.Deaths} | " +
                $"berries={CelesteRankedModule.Lobby.Strawberries}");

            // The room skip is cancelled and ended before the clock is frozen, so no skip is left
            // pending after the finish.
            RoomSkip.Cancel();
            RoomSkip.EndRace();
            long wallMs = RaceClock.Freeze();
            // Lobby time prefers the frozen wall clock. If that is 0, session ticks are converted
            // instead, e.g. 1,234,560,000 ticks / 10,000 = 123,456 ms.
            long igtMs = wallMs > 0 ? wallMs : level.Session.Time / TimeSpan.TicksPerMillisecond;
            CelesteRankedModule.Lobby.MarkLocalFinished(igtMs);
            CelesteRankedModule.Client.SendLobbyFinish(
                CelesteRankedModule.Lobby.LobbyId, igtMs, RaceClock.FrozenWallMs);
        }
    }

    public static void SetCurrentRoom(string roomName) => CurrentRoom = roomName;

    public static void OnRoomTransition(Level level, LevelData next, Microsoft.Xna.Framework.Vector2 direction)
    {
        // A true result means room skipping handled this entry, so nothing is counted and
        // CurrentRoom is left unchanged.
        if (RoomSkip.HandleRoomEntered(level, next.Name)) return;
        int totalRooms = level.Session.MapData?.Levels?.Count ?? 0;
        // An empty CurrentRoom means there is no known previous room, so no split can be
        // attributed.
        string? previousRoomName = CurrentRoom.Length > 0 ? CurrentRoom : null;
        CurrentRoom = next.Name;

        bool counts = CelesteRankedModule.Match.RecordRoomTransition(next.Name, totalRooms);

        if (CelesteRankedModule.Match.IsRacing)
        {
            long igt = CelesteRankedModule.CurrentIgt;
            // The split belongs to the room just left, and is recorded only when the new room
            // counts. Moving from a-01 to a-02 for the first time records a-01 at the current IGT,
            // while returning to a seen room sends none.
            string? roomToSend = counts ? previousRoomName : null;
            if (roomToSend != null)
            {
                CelesteRankedModule.Match.RecordRoomSplit(roomToSend, igt);
            }
            if (CelesteRankedModule.Match.MatchId != null)
            {
                CelesteRankedModule.Client.SendRoomComplete(
                    CelesteRankedModule.Match.MatchId,
                    CelesteRankedModule.Match.RoomsCompleted,
                    totalRooms,
                    igt,
                    roomToSend
                );
            }

            MatchHud.OnRoomEntered(next.Name);
        }
        else if (CelesteRankedModule.Lobby.Stage == LobbyFsm.RaceStage.Active)
        {
            MatchHud.OnRoomEntered(next.Name);
            bool lobbyCounts = CelesteRankedModule.Lobby.RecordRoomTransition(next.Name, totalRooms);
            if (CelesteRankedModule.Lobby.LobbyId != null)
            {
                // Lobby room updates carry session time in milliseconds rather than the module's
                // IGT.
                CelesteRankedModule.Client.SendLobbyRoomComplete(
                    CelesteRankedModule.Lobby.LobbyId,
                    next.Name,
                    CelesteRankedModule.Lobby.RoomsCompleted,
                    totalRooms,
                    level.Session.Time / TimeSpan.TicksPerMillisecond,
                    lobbyCounts ? previousRoomName : null
                );
            }
        }
        else if (CasualMode.Racing)
        {
            MatchHud.OnRoomEntered(next.Name);
            // Casual runs only count rooms locally and send nothing to the server.
            CasualMode.RecordRoomTransition(next.Name, totalRooms);
        }
    }

    // Lobby players start their recording here, at map start.
    internal static bool TryStartLobbyRecording(Level level)
    {
        // Records only for an active lobby race with replays on. There must also be no active
        // ranked match, no recording already running, and a known lobby id.
        if (CelesteRankedModule.Lobby.Stage != LobbyFsm.RaceStage.Active
            || !CelesteRankedModule.Lobby.ReplaysEnabled
            || CelesteRankedModule.Match.State == MatchState.Active
            || ReplayRecorder.IsRecording
            || CelesteRankedModule.Lobby.LobbyId == null)
        {
            return false;
        }

        // The id joins the lobby id and the map index, so each map of a lobby is recorded under
        // its own id.
        string serverMatchId = $"lobby:{CelesteRankedModule.Lobby.LobbyId}:{CelesteRankedModule.Lobby.CurrentMapIndex}";
        ReplayRecorder.StartRecording(level,
                                        CelesteRankedModule.Match.PlayerId ?? "",
                                        CelesteRankedModule.Match.PlayerName ?? CelesteRankedModule.Match.PlayerId ?? "",
                                        serverMatchId,
                                        CelesteRankedModule.Lobby.CurrentMapCode ?? "",
                                        CelesteRankedModule.Lobby.CurrentMapSeed ?? "");
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Lobby Replay] Recording started. Recording id: {serverMatchId}");
        return true;
    }

    public static void OnLevelLoadLevel(On.Celeste.Level.orig_LoadLevel orig, Level self, Player.IntroTypes introType, bool isFromLoader)
    {
        // orig runs first so Session reflects the room just loaded before it is read below.
        orig(self, introType, isFromLoader);

        if (CelesteRankedModule.IsRankedInstance)
        {
            RaceIntegrityGuard.EnforceRankedAssistDefaults();
        }

        // The first load seeds CurrentRoom from the session, so later loads have a room to compare
        // against.
        if (CurrentRoom.Length == 0)
        {
            string? levelName = self.Session?.Level;
            if (levelName != null && levelName.Length > 0)
            {
                CurrentRoom = levelName;
            }
        }

        // Vanilla entered a new level itself, without telling us.
        if (!isFromLoader && CurrentRoom.Length > 0
            && self.Session?.LevelData is LevelData loaded && loaded.Name != CurrentRoom)
        {
            // A load not from the loader whose room differs from CurrentRoom is treated as a room
            // transition with no direction. This keeps room counts and splits in step.
            OnRoomTransition(self, loaded, Microsoft.Xna.Framework.Vector2.Zero);
        }

        bool lobbyMapEntered = CelesteRankedModule.Lobby.Stage == LobbyFsm.RaceStage.Countdown
            && !QLWaitingRoom.IsLobby(self.Session);
        if (lobbyMapEntered)
        {
            // Each map load during the lobby countdown, outside the waiting room, asks the
            // generation flow to report the map as ready.
            GenerationFlow.Instance.SendLobbyMapReadyOnce();
        }

        bool startedLobbyRecording = TryStartLobbyRecording(self);
        LiveGhosts.ClearTrails();
        // OnRoomLoad is skipped on the load that started the recording, and is called only for
        // recordings that were already running.
        if (ReplayRecorder.IsRecording && !startedLobbyRecording)
        {
            ReplayRecorder.OnRoomLoad(self);
        }

        if (ReplayPlayer.IsPlaying)
        {
            ReplayPlayer.OnRoomLoad(self);
        }
    }

    public static void OnPlayerDie(Player self)
    {
        // Any death cancels heart timing first, whatever kind of race is running.
        RaceClock.CancelHeartTiming();
        // Match.RecordDeath is called for every death, but the death is only sent while the server
        // match is Active.
        CelesteRankedModule.Match.RecordDeath();
        if (CelesteRankedModule.Match.MatchId != null && CelesteRankedModule.Match.IsRacing)
        {
            if (CelesteRankedModule.Match.State == MatchState.Active)
            {
                CelesteRankedModule.Client.SendDeath(
                    CelesteRankedModule.Match.MatchId,
                    CelesteRankedModule.Match.Deaths
                );
            }
        }
        else if (CelesteRankedModule.Lobby.Stage == LobbyFsm.RaceStage.Active)
        {
            CelesteRankedModule.Lobby.RecordDeath();
            if (CelesteRankedModule.Lobby.LobbyId != null)
            {
                CelesteRankedModule.Client.SendLobbyDeath(
                    CelesteRankedModule.Lobby.LobbyId,
                    CelesteRankedModule.Lobby.Deaths
                );
            }
        }
        else
        {
            // Casual mode gets the death only when neither a server match nor a lobby race
            // applies, and CasualMode ignores it unless racing.
            CasualMode.RecordDeath();
        }

        if (ReplayRecorder.IsRecording)
        {
            // While recording, the replay recorder is told about every death, whichever race is
            // running.
            ReplayRecorder.OnDeath();
        }
    }

    public static void OnStrawberryCollected(On.Celeste.Strawberry.orig_OnCollect orig, Strawberry self)
    {
        orig(self);
        // Only the ranked match and the lobby count strawberries; casual runs have no strawberry
        // count.
        CelesteRankedModule.Match.RecordStrawberry();
        if (CelesteRankedModule.Match.MatchId != null && CelesteRankedModule.Match.IsRacing)
        {
            if (CelesteRankedModule.Match.State == MatchState.Active)
            {
                CelesteRankedModule.Client.SendStrawberry(CelesteRankedModule.Match.MatchId, CelesteRankedModule.Match.Strawberries);
            }
        }
        else if (CelesteRankedModule.Lobby.Stage == LobbyFsm.RaceStage.Active)
        {
            CelesteRankedModule.Lobby.RecordStrawberry();
            if (CelesteRankedModule.Lobby.LobbyId != null)
            {
                CelesteRankedModule.Client.SendLobbyStrawberry(
                    CelesteRankedModule.Lobby.LobbyId,
                    CelesteRankedModule.Lobby.Strawberries
                );
            }
        }
    }
}
