/*
 * Runs the mod's startup wiring in a fixed order: it installs a process-wide exception handler,
 * creates the shared Client, Match and Lobby objects, and runs the setup and hooks that every
 * instance needs. It then reads an environment variable to decide whether this process is a ranked
 * instance. A plain instance registers the generation export and returns early. A ranked instance
 * goes on to subscribe the match and lobby state machines and the other handlers to the client's
 * server events, connect the map generator's callbacks, and install the gameplay, guard, replay
 * and HUD hooks.
 */
using System;
using Celeste.Mod.CelesteRanked.Diagnostics;
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.Guards;
using Celeste.Mod.CelesteRanked.Interop;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Mods;
using Celeste.Mod.CelesteRanked.Navigation;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.LiveGhost;
using Celeste.Mod.CelesteRanked.Entities;
using Celeste.Mod.CelesteRanked.Replay;
using Celeste.Mod.CelesteRanked.Replay.Playback;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using Celeste.Mod.CelesteRanked.Patches;
using Celeste.Mod.CelesteRanked.Restart;
using Celeste.Mod.CelesteRanked.UI;
using Celeste.Mod.Core;

namespace Celeste.Mod.CelesteRanked;

public partial class CelesteRankedModule : EverestModule
{
    public override void Load()
    {
        // Subscribed before any other step in Load, so an unhandled exception thrown by a later
        // step, or at any later point, reaches this handler.
        AppDomain.CurrentDomain.UnhandledException += global::Celeste.Mod.CelesteRanked.Net.ServerEventHandlers.OnUnhandledException;

        // Construct the persistent RankedClient up front.
        Client = new global::Celeste.Mod.CelesteRanked.Net.RankedClient();

        // Match and Lobby are built here, before any event wiring. The subscriptions below read
        // events on these objects, and a null Match or Lobby would throw NullReferenceException
        // there.
        Match = new global::Celeste.Mod.CelesteRanked.Match.MatchFsm();
        Lobby = new global::Celeste.Mod.CelesteRanked.Lobby.LobbyFsm();

        // Migrate folders from the legacy layout.
        RankedPaths.MoveOldFOlders();

        // Runs before the ranked-instance check, so replay setup happens in plain instances as
        // well as ranked ones.
        ReplayManager.Initialize();

        // Optional CollabUtils2 link.
        CollabUtils2Import.Initialize();

        // Ranked instances are launched with CELESTE_RANKED_INSTANCE=1.
        IsRankedInstance = Environment.GetEnvironmentVariable(InstanceEnvVar) == "1";
        // When this is true, the debug console is turned off and two CoreModule settings are
        // overwritten in memory before any hooks are installed.
        if (IsRankedInstance)
        {
            Logger.Log(LogLevel.Info, nameof(CelesteRanked), "[Instance] Running as a ranked instance (CELESTE_RANKED_INSTANCE=1). Debug console disabled.");
            RaceIntegrityGuard.DisableDebugMode();
            RaceIntegrityGuard.ForceCompatOff();
            CoreModuleSettings setting = CoreModule.Settings;
            setting.LaunchWithoutIntro = true;  // skip the Everest intro splash in ranked instances
            setting.AutoUpdateModsOnStartup = true;  // auto-update mods on startup in ranked instances
        }

        // Main-menu buttons and keybind defaults — runs every instance.
        Everest.Events.MainMenu.OnCreateButtons += OverworldNavigation.OnMainMenuCreateButtons;
        // Keyboard and controller remap screens are both hooked, so default keybinds apply
        // whichever device the player configures.
        On.Celeste.KeyboardConfigUI.AddRemap_Keys += KeybindDefaults.OnAddRemap;
        On.Celeste.ButtonConfigUI.AddRemap += KeybindDefaults.OnAddRemapButton;

        // Title screen restart hooks — every instance.
        On.Celeste.OuiTitleScreen.ctor += TitleScreenRestart.OnCtorHook;
        // All four title screen hooks are installed whether or not this is a ranked instance, so
        // restart handling is available from plain Celeste too.
        On.Celeste.OuiTitleScreen.Enter += TitleScreenRestart.OnEnterHook;
        On.Celeste.OuiTitleScreen.Update += TitleScreenRestart.OnUpdateHook;
        On.Celeste.OuiTitleScreen.Render += TitleScreenRestart.OnRenderHook;

        // Runs in every instance and before the ranked check, so the whitelist fetch starts as
        // early as possible.
        RankedRestart.PrefetchWhitelist();

        // The stale marker is removed before the restart flag is read and new downloads are
        // blacklisted, so the next two calls start without a leftover marker.
        RankedRestart.RemoveStaleBlacklistMarker();
        // Every start is the reboot after a restart: read our restart flag, blacklist what the
        // downloader fetched for ranked before it.
        RankedDeps.ReadRestartFlag();
        RankedDeps.BlacklistNewDownloads();

        // Everything past this branch runs only in a ranked instance. In plain Celeste, only the
        // steps above stay active.
        if (!IsRankedInstance)
        {
            // Idle in plain Celeste — register the generation export, then stop.
            RankedGenerationExport.Register();
            Logger.Log(LogLevel.Info, nameof(CelesteRanked), "!!! CelesteRanked loaded (idle, not a ranked instance) !!!");
            return;
        }

        // This is the first ranked-only step, before any client or match events are wired.
        RestoreCustomMapRelaunch();

        // Started here, before the event wiring, so the prefetch and the update check run while
        // the rest of Load continues.
        OuiLobbyCustomMapBrowser.PrefetchHelperMods();
        // The startup mod update check: the main menu applies it once the whitelist is in.
        ModUpdateCheck.Start();

        // FSM event handlers — only the ranked instance drives matches / lobbies.
        Match.GenerateRequested += GenerationFlow.Instance.OnGenerateRequested;
        // Match and lobby events are connected before the client's own events, so the state
        // machines can raise them as soon as server messages arrive.
        Match.MatchStarted += ServerEventHandlers.OnMatchLive;
        // The lambda reads Match.MatchId each time it is called, not once now. For example, if the
        // current id is "b" and the client checks "a", it returns false.
        Client.IsMatchIdStillCurrent = matchId => Match.MatchId == matchId;
        // Delegates run in the order they were added. On connect, Match handles the event first,
        // then Lobby, then the upload retry, map pools and whitelist check added below.
        Client.OnConnected += Match.HandleConnected;
        Client.OnConnected += Lobby.HandleConnected;

        // Uploads are retried on every OnConnected, so this runs again after each reconnect as
        // well as on the first connect.
        Client.OnConnected += ClientEventHandlers.Instance.RetryUploadsOnConnected;
        Client.OnConnected += MapPools.OnConnected;
        // Queue statistics go to two subscribers: one stores them and the other feeds QueuePause.
        Client.OnQueueStats += ClientEventHandlers.Instance.StoreQueueStats;
        Client.OnQueueStats += QueuePause.OnQueueStats;
        Client.OnConnected += ClientEventHandlers.Instance.CheckWhitelistOnConnected;
        Client.OnUsernameSet += Match.HandleUsernameSet;
        Client.OnDisconnected += Match.HandleDisconnected;
        Client.OnDisconnected += Lobby.HandleDisconnected;
        Client.OnMatchFound += Match.HandleMatchFound;
        // The match-found sound is added after Match.HandleMatchFound, so the state machine
        // updates before the sound plays.
        Client.OnMatchFound += ClientEventHandlers.Instance.PlayMatchFoundSound;
        Client.OnMatchStart += Match.HandleMatchStart;
        Client.OnOpponentProgress += Match.HandleOpponentProgress;
        Client.OnOpponentFinished += Match.HandleOpponentFinished;
        Client.OnOpponentForfeited += ClientEventHandlers.Instance.AnnounceOpponentForfeit;
        Client.OnOpponentDisconnected += Match.HandleOpponentDisconnected;
        Client.OnOpponentReconnected += Match.HandleOpponentReconnected;
        Client.OnChatMessage += Match.HandleChatMessage;
        Client.OnChatMessage += Lobby.HandleChatMessage;
        Lobby.LobbyCreated += OverworldNavigation.EnterLobbyWaitingRoom;
        Client.OnChatBlocked += ServerEventHandlers.OnChatBlocked;
        Client.OnDrawOffered += Match.HandleDrawOffered;
        // A draw offer is given to Match first and then to the HUD.
        Client.OnDrawOffered += MatchHud.OnOpponentOfferedDraw;
        Client.OnDrawDeclined += Match.HandleDrawDeclined;
        // Room skip offers and their results, for matches and for lobbies, are handled entirely by
        // RoomSkip.
        Client.OnSkipRoomOffered += RoomSkip.OnOffered;
        Client.OnSkipRoomResolved += RoomSkip.OnResolved;
        Client.OnSkipRoomRefused += RoomSkip.OnRefused;
        Client.OnOpponentLeftResults += ClientEventHandlers.Instance.AnnounceOpponentLeftResults;
        Client.OnLobbySkipRoomOffered += RoomSkip.OnLobbyOffered;
        Client.OnLobbySkipRoomResolved += RoomSkip.OnLobbyResolved;
        Client.OnMatchAbandoned += Match.HandleMatchAbandoned;
        Client.OnMatchOver += ServerEventHandlers.OnMatchOver;
        Client.OnProfileData += Match.HandleProfileData;
        Client.OnMatchVoid += ServerEventHandlers.OnMatchVoid;
        Client.OnLobbyCreated += Lobby.HandleLobbyCreated;
        Client.OnLobbyJoined += Lobby.HandleLobbyJoined;
        Client.OnLobbyJoined += ClientEventHandlers.Instance.EnterLobbyOnJoined;
        Client.OnLobbyPlayerJoined += Lobby.HandlePlayerJoined;
        Client.OnLobbyPlayerLeft += Lobby.HandlePlayerLeft;
        Client.OnLobbyPlayerBanned += Lobby.HandlePlayerBanned;
        Client.OnLobbyPlayerModsData += LobbyJournal.OnPlayerModsData;
        // Client.OnError has many subscribers across this method. Each error is passed to all of
        // them in the order they were added, starting with this one.
        Client.OnError += LobbyJournal.OnPlayerModsError;
        Client.OnLobbyVoid += Lobby.HandleVoid;
        Client.OnLobbyGenerating += Lobby.HandleGenerating;
        Client.OnLobbyCountdownStart += Lobby.HandleCountdownStart;
        Client.OnLobbyOpponentProgress += Lobby.HandleOpponentProgress;
        Client.OnLobbyPlayerFinished += Lobby.HandlePlayerFinished;
        Client.OnLobbyMapOver += Lobby.HandleMapOver;
        // Lobby.HandleMapOver runs before the replay handler sees the same map-over event.
        Client.OnLobbyMapOver += ReplayManager.OnLobbyMapOverForReplay;
        Client.OnLobbyNextMapCountdown += Lobby.HandleNextMapCountdown;
        Client.OnLobbyRaceOver += Lobby.HandleRaceOver;
        Client.OnLobbyReplayUploadUrl += ReplayManager.OnLobbyReplayUploadUrl;
        Client.OnLobbyReplayDownloadUrl += ReplayManager.OnLobbyReplayDownloadUrl;

        // Lobby generation requests and match generation requests both go to the same
        // GenerationFlow instance. Its results come back through the generator callbacks set
        // below.
        Lobby.GenerationRequested += GenerationFlow.Instance.OnLobbyGenerationRequested;
        // The download and upload URL events here are for replays outside lobbies. Lobby replay
        // URLs are wired separately above.
        Client.OnReplayDownloadUrl += ReplayManager.OnReplayDownloadUrl;  // replay playback flow
        Client.OnReplayUploadUrl += ReplayManager.OnReplayUploadUrl;
        Client.OnMapParams += ServerEventHandlers.OnMapParams;
        Client.OnError += ReplayManager.OnReplayFetchError;

        // Queue navigation.
        Client.OnQueueJoined += HandleQueueJoined;
        Client.OnQueueLeft += HandleQueueLeft;
        Client.OnError += ServerEventHandlers.OnQueueRefused;
        // Every server error is logged, after the queue-refusal handler has already seen it.
        Client.OnError += LogServerError;

        Client.OnSeasonStatus += HandleSeasonStatus;
        // These five handlers each receive every error, in this order. Each one decides for itself
        // whether the error applies to it.
        Client.OnError += OnUnrecoverableConnectionError;
        Client.OnError += HandleAlphaLockedError;
        Client.OnError += HandleChatModerationError;
        Client.OnError += HandleFinishingError;
        Client.OnError += HandleSeasonBreakError;

        // Local map generator results.
        RankedMapGenerator.OnSuccess = GenerationFlow.Instance.OnGenerationSuccess;
        // These are assigned with = and not +=, so each call replaces any earlier callback and the
        // generator has exactly one success handler and one error handler.
        RankedMapGenerator.OnError = HandleGenerationFailed;

        // Match gameplay hooks (Everest events + On.Celeste patches) drive the
        // race progress reporting and the completion-time HUD.
        Everest.Events.Level.OnComplete += GameplayHooks.OnLevelComplete;
        // Room transitions, deaths, spawns and strawberry collection all feed GameplayHooks, which
        // reports race progress.
        Everest.Events.Level.OnTransitionTo += GameplayHooks.OnRoomTransition;
        Everest.Events.Player.OnDie += GameplayHooks.OnPlayerDie;
        On.Celeste.Strawberry.OnCollect += GameplayHooks.OnStrawberryCollected;
        Everest.Events.Player.OnSpawn += GameplayHooks.OnPlayerSpawn;
        On.Celeste.Player.Update += GameplayHooks.OnPlayerUpdate;
        On.Celeste.Level.Update += GameplayHooks.OnLevelUpdate;
        On.Celeste.LevelExit.Begin += MatchActions.OnLevelExitBegin;
        On.Celeste.Level.Pause += PauseMenuRouter.OnLevelPause;
        On.Celeste.OverworldLoader.ctor += OverworldNavigation.OnOverworldLoaderCtor;
        On.Celeste.OuiMainMenu.Enter += OverworldNavigation.OnMainMenuEnterHook;
        On.Celeste.OuiMainMenu.Update += OverworldNavigation.OnMainMenuUpdateHook;
        // Engine.Update and MInput.Update run every frame, so the poller is called once per frame.
        On.Monocle.Engine.Update += GameplayPoller.OnEngineUpdate;
        On.Monocle.MInput.Update += GameplayPoller.OnMInputUpdate;

        // Instance guards
        On.Celeste.MapData.Load += InstanceGuards.OnMapDataLoad;

        // Block the editor
        On.Celeste.Editor.MapEditor.ctor += InstanceGuards.OnMapEditorCtor;
        // The level load hook belongs to GameplayHooks, even though it sits among the instance
        // guards.
        On.Celeste.Level.LoadLevel += GameplayHooks.OnLevelLoadLevel;

        // Postcards, auto-splitter updates and credits are also hooked, only in ranked instances.
        On.Celeste.Postcard.DisplayRoutine += InstanceGuards.OnPostcardDisplayRoutine;

        On.Celeste.AutoSplitterInfo.Update += InstanceGuards.OnAutoSplitterUpdate;

        On.Celeste.Credits.CreateCredits += RankedCredits.OnCreateCredits;

        // The debug guards are installed after the editor and map-load hooks, completing the
        // guards for this instance.
        InstanceGuards.InstallDebugRcGuards();

        // Replay recording, playback and HUD components.
        SfxRecorder.Load();
        // Each of the Load calls from here on installs its own hooks. None of them run in a plain
        // instance, because Load returned before reaching this point.
        TransitionFrames.Load();
        TrailRecorder.Load();
        DustRecorder.Load();
        SpeedRingRecorder.Load();
        SlashFxRecorder.Load();
        PlayerRenderProbe.Load();
        CassetteAudioRecorder.Load(); // the cassette audio recorder
        PlaybackGuards.Load();
        PracticeSaveGuard.Load();
        InfoPanel.Load();   // replay info panel
        InputPanel.Load();  // replay input display
        TasHitboxes.Load(); // replay TAS hitbox overlays
        CctScreenPosition.Load();
        RankedKeys.Load();
        // These calls are methods of this same partial class, not separate components.
        LoadRankedMechanics();  // ranked movement mechanics
        LoadRankedQol();  // ranked quality of life
        LoadRoomMirrorHooks();
        LifeBerry.Load();
        MatchHud.Load();
        RaceStartCountdown.Load();
        PlaybackHud.Load();
        HudHost.Load();
        UI.Achievements.Load();
        HubGuideArrow.Load();
        LiveGhosts.Load();
        HudHints.Load();
        LobbyHud.Load();
        LobbyJournal.Load();
        MatchChat.Load();
        DisconnectOverlay.Load();
        MatchPauseMenu.Load();
        RankedMenus.Load();  // ranked menu overrides
        RaceClock.Load();
        RaceOverlay.Load();
        OuiRankedModOptions.Load();
        CrashScreenHook.Load();
        MuteInBackground.Load();

        // This line is reached only if every step above finished without throwing, so its presence
        // in the log shows a full ranked load.
        Logger.Log(LogLevel.Info, nameof(CelesteRanked), "!!! CelesteRanked loaded !!!");
    }
}
