/*
 * Sets the mod up and tears it down within Everest's module lifecycle. It also holds the shared
 * static state the rest of the mod reads: the module, client, match and lobby singletons, plus
 * flags that ask menus to show notices or to route back to ranked. Initialize branches on
 * IsRankedInstance. The non-ranked branch loads gameplay mechanics, quality-of-life and hub
 * features and returns. The ranked branch forces settings, starts map generation and connects to
 * the server. Unload first detaches what both kinds of instance share, then, only on the ranked
 * instance, every match, lobby and gameplay subscription, and disposes the client last. A relaunch
 * state from Restart.CustomMapRelaunch can queue lobby destinations for the overworld, and a
 * nested singleton holds small instance methods that react to server payloads for the current
 * match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Mono.Cecil;
using MonoMod.Cil;
using Monocle;
using Celeste.Mod.CelesteRanked.Diagnostics;
using Celeste.Mod.CelesteRanked.Entities;
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.Guards;
using Celeste.Mod.CelesteRanked.Interop;
using Celeste.Mod.CelesteRanked.LiveGhost;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Navigation;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.Patches;
using Celeste.Mod.CelesteRanked.Replay;
using Celeste.Mod.CelesteRanked.Replay.Playback;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using Celeste.Mod.CelesteRanked.UI;
namespace Celeste.Mod.CelesteRanked;

public partial class CelesteRankedModule : EverestModule {
    /// <summary>
    /// Each starts null and only this class can assign it, because the setters are private. Code
    /// that reads one before it is assigned gets null.
    /// </summary>
    public static CelesteRankedModule Instance { get; private set; } = null;
    /// <summary>
    /// Unload calls Dispose on this and reads it without a null check in the ranked-only section,
    /// so it must be assigned on a ranked instance.
    /// </summary>
    public static RankedClient Client { get; private set; } = null;
    public static MatchFsm Match { get; private set; } = null;
    /// <summary>
    /// Unload unsubscribes from this object's events and passes its HandleLobbyCreated method to
    /// the client, so it must be non-null there on a ranked instance.
    /// </summary>
    public static Lobby.LobbyFsm Lobby { get; private set; } = null;

    /// <summary>
    /// RestoreCustomMapRelaunch sets this to true whenever it queues any lobby destination. Nothing
    /// in this file sets it back to false.
    /// </summary>
    public static bool ReturnToRanked = false;
    public static bool ShowAlphaLockedNotice = false;
    /// <summary>
    /// CheckWhitelistOnConnected below raises this flag and ShowSelfUpdateNotice. This file only
    /// ever sets them to true.
    /// </summary>
    public static bool ShowModWhitelistViolationNotice = false;
    public static bool ShowSelfUpdateNotice = false;
    public static bool ShowDebugModeLockedNotice = false;
    public static bool NeedsSteamLink = false;

    /// <summary>
    /// A ConditionalWeakTable holds its keys weakly: an entry goes away once its HeartGem is no
    /// longer referenced elsewhere, so entries need no manual removal when a level is discarded.
    /// </summary>
    private static readonly ConditionalWeakTable<HeartGem, string> HeartColorOverrides = [];

    /// <summary>
    /// Turns a saved relaunch state into pending overworld navigation. With no state it returns
    /// before changing anything, so ReturnToRanked and the kept-mod list stay as they were.
    /// </summary>
    private static void RestoreCustomMapRelaunch() {
        Restart.CustomMapRelaunch state = Restart.CustomMapRelaunch.ConsumeFromDisk();
        if (state == null) {
            return;
        }

        // Applied before any lobby field is read, so kept mods take effect even when no navigation
        // is pending. SetForThisLaunch reads ExtraKeep, so ExtraKeep must be non-null whenever state
        // is.
        Restart.ExtraKeptMods.SetForThisLaunch(state.ExtraKeep);
        // Logged after SetForThisLaunch, so the count and summary reflect the list just applied
        // rather than an earlier one.
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Relaunch] Keeping {Restart.ExtraKeptMods.Names.Count} extra mods: " + Restart.ExtraKeptMods.Summary);

        // The join, detail and draft checks are independent, not alternatives. A state carrying
        // both a join code and a draft lobby queues both, and each one sets ReturnToRanked.
        if (state.JoinLobbyCode != null) {
            OverworldNavigation.SetPendingLobbyJoin(state.JoinLobbyCode);
            ReturnToRanked = true;
        }
        // The detail id is queued even when a join code was queued just above. Which one wins is
        // left to OverworldNavigation.
        if (state.ReturnToLobbyDetailId != null) {
            OverworldNavigation.SetPendingLobbyDetail(state.ReturnToLobbyDetailId);
            ReturnToRanked = true;
        }
        // A missing draft skips only this last step. Any join or detail navigation queued above
        // stays pending.
        if (state.Lobby == null) {
            return;
        }

        OverworldNavigation.SetPendingLobbyDraft(state.Lobby);
        ReturnToRanked = true;
    }

    /// <summary>
    /// Keybind defaults and both interop imports run on every instance before the branch. Because
    /// the non-ranked branch returns early, the settings overrides, map generator and server
    /// connection below run only on the ranked instance.
    /// </summary>
    public override void Initialize() {
        KeybindDefaults.ApplyIfNeeded();
        SkinModHelperImport.Initialize();
        InputOverlayImport.Initialize();
        if (!IsRankedInstance) {
            // Only the non-ranked branch calls these three loaders here. Both branches call
            // DelayedLoadRankedMechanics.
            LoadRankedMechanics();
            LoadRankedQol();
            LoadRoomMirrorHooks();
            DelayedLoadRankedMechanics();
            UI.HubGuideArrow.Load();
            Diagnostics.TestMaps.Load();
            return;
        }
        // The ranked path calls DelayedLoadRankedMechanics without the three loaders used by the
        // other branch.
        DelayedLoadRankedMechanics();

        TasHitboxes.Initialize();
        OuiRankedModOptions.ResetHiddenModSettingsThatFuckUpEverything();
        // The ranked instance forces the game's speedrun clock off. Writing only when the value
        // differs leaves a setting that is already off untouched.
        if (global::Celeste.Settings.Instance.SpeedrunClock != SpeedrunType.Off) {
            global::Celeste.Settings.Instance.SpeedrunClock = SpeedrunType.Off;
        }
        // The generator is initialized before Connect, so it exists before any server connection
        // is attempted.
        RankedMapGenerator.Initialize();
        ServerConnection.Connect();
    }

    /// <summary>
    /// Window identity is applied only on the first content load, so later reloads do not reapply
    /// it.
    /// </summary>
    public override void LoadContent(bool firstLoad) {
        if (firstLoad) {
            RankedWindowIdentity.Apply();
        }
    }

    /// <summary>
    /// These three are resolved once, when the type initializes, against private instance fields of
    /// OuiTitleScreen. Type.GetField returns null when no field has that name, so anything reading
    /// them has to handle null.
    /// </summary>
    private static readonly FieldInfo _titleScreenUpdateCheckedField = typeof(OuiTitleScreen).GetField("updateChecked",
        BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo _titleScreenUpdateTexField = typeof(OuiTitleScreen).GetField("updateTex",
        BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo _titleScreenUpdateAlphaField = typeof(OuiTitleScreen).GetField("updateAlpha",
        BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Eight method names kept as plain strings. The compiler cannot check them against the target
    /// type, so a renamed method goes unnoticed at build time.
    /// </summary>
    private static readonly string[] OshiroXMethods = new[] { "Added", "Update", "OnPlayer", "ChaseUpdate", "ChargeUpUpdate", "AttackUpdate", "WaitingUpdate", "HurtUpdate" };

    /// <summary>
    /// Removing a handler with -= does nothing when that handler was never attached, so the common
    /// section is harmless on either kind of instance. The section after the IsRankedInstance check
    /// reads Match, Lobby and Client directly, so all three must be assigned by then.
    /// </summary>
    public override void Unload() {
        // The process-wide unhandled-exception handler is detached first, before any other
        // teardown.
        AppDomain.CurrentDomain.UnhandledException -= ServerEventHandlers.OnUnhandledException;

        Everest.Events.MainMenu.OnCreateButtons -= OverworldNavigation.OnMainMenuCreateButtons;
        On.Celeste.KeyboardConfigUI.AddRemap_Keys -= KeybindDefaults.OnAddRemap;
        On.Celeste.ButtonConfigUI.AddRemap -= KeybindDefaults.OnAddRemapButton;

        // These four title-screen hooks are removed on both kinds of instance. Each removal has to
        // name the same static method that was attached.
        On.Celeste.OuiTitleScreen.ctor -= TitleScreenRestart.OnCtorHook;
        On.Celeste.OuiTitleScreen.Enter -= TitleScreenRestart.OnEnterHook;
        On.Celeste.OuiTitleScreen.Update -= TitleScreenRestart.OnUpdateHook;
        On.Celeste.OuiTitleScreen.Render -= TitleScreenRestart.OnRenderHook;

        // These unload calls run for both kinds of instance, ahead of the IsRankedInstance check.
        UnloadRankedMechanics();
        UnloadRankedQol();
        UnloadRoomMirrorHooks();
        UI.HubGuideArrow.Unload();
        Diagnostics.TestMaps.Unload();
        SkinModHelperImport.Unload();
        InputOverlayImport.Unload();

        if (!IsRankedInstance) {
            return;
        }

        DiscordPresence.Stop();

        // Removing a method-group delegate matches on both the method and its target object.
        // GenerationFlow.Instance must therefore be the same object it was when the handler was
        // added, or the handler stays attached.
        Match.GenerateRequested -= GenerationFlow.Instance.OnGenerateRequested;
        Match.MatchStarted -= ServerEventHandlers.OnMatchLive;

        Lobby.LobbyCreated -= OverworldNavigation.EnterLobbyWaitingRoom;
        // Lobby.HandleLobbyCreated is bound to the current Lobby object. If Lobby had been
        // replaced since subscribing, this removal would not match the delegate that was added.
        Client.OnLobbyCreated -= Lobby.HandleLobbyCreated;
        Lobby.GenerationRequested -= GenerationFlow.Instance.OnLobbyGenerationRequested;

        // Gameplay event and hook removals. Each must name the same static method that was
        // attached for the removal to take effect.
        Everest.Events.Level.OnComplete -= GameplayHooks.OnLevelComplete;
        Everest.Events.Level.OnTransitionTo -= GameplayHooks.OnRoomTransition;
        Everest.Events.Player.OnDie -= GameplayHooks.OnPlayerDie;
        On.Celeste.Strawberry.OnCollect -= GameplayHooks.OnStrawberryCollected;
        Everest.Events.Player.OnSpawn -= GameplayHooks.OnPlayerSpawn;
        On.Celeste.Player.Update -= GameplayHooks.OnPlayerUpdate;
        On.Celeste.Level.Update -= GameplayHooks.OnLevelUpdate;

        On.Celeste.LevelExit.Begin -= MatchActions.OnLevelExitBegin;
        On.Celeste.Level.Pause -= PauseMenuRouter.OnLevelPause;

        On.Celeste.OverworldLoader.ctor -= OverworldNavigation.OnOverworldLoaderCtor;
        On.Celeste.OuiMainMenu.Enter -= OverworldNavigation.OnMainMenuEnterHook;
        On.Celeste.OuiMainMenu.Update -= OverworldNavigation.OnMainMenuUpdateHook;
        On.Monocle.Engine.Update -= GameplayPoller.OnEngineUpdate;
        On.Monocle.MInput.Update -= GameplayPoller.OnMInputUpdate;

        // Map-load and map-editor guards come off together with the postcard, autosplitter and
        // credits hooks below.
        On.Celeste.MapData.Load -= InstanceGuards.OnMapDataLoad;
        On.Celeste.Editor.MapEditor.ctor -= InstanceGuards.OnMapEditorCtor;

        On.Celeste.Level.LoadLevel -= GameplayHooks.OnLevelLoadLevel;
        On.Celeste.Postcard.DisplayRoutine -= InstanceGuards.OnPostcardDisplayRoutine;
        On.Celeste.AutoSplitterInfo.Update -= InstanceGuards.OnAutoSplitterUpdate;
        On.Celeste.Credits.CreateCredits -= RankedCredits.OnCreateCredits;

        // Guards are removed through a call into InstanceGuards itself, not through a -= here.
        InstanceGuards.RemoveDebugRcGuards();

        // Per-feature teardown for recorders, playback, HUD, menus and patches, each done by its
        // own type's Unload call.
        SfxRecorder.Unload();
        TransitionFrames.Unload();
        TrailRecorder.Unload();
        DustRecorder.Unload();
        SpeedRingRecorder.Unload();
        SlashFxRecorder.Unload();
        PlayerRenderProbe.Unload();
        CassetteAudioRecorder.Unload();
        PlaybackGuards.Unload();
        PracticeSaveGuard.Unload();
        InfoPanel.Unload();
        InputPanel.Unload();
        TasHitboxes.Unload();
        CctScreenPosition.Unload();
        RankedKeys.Unload();
        LifeBerry.Unload();
        MatchHud.Unload();
        RaceStartCountdown.Unload();
        PlaybackHud.Unload();
        HudHost.Unload();
        HudLayer.Unload();
        UI.Achievements.Unload();
        LiveGhosts.UnLoad();
        MatchChat.Unload();
        HudHints.Unload();
        LobbyHud.Unload();
        LobbyJournal.Unload();
        DisconnectOverlay.Unload();
        MatchPauseMenu.Unload();
        RankedMenus.Unload();
        RaceClock.Unload();
        RaceOverlay.Unload();
        OuiRankedModOptions.Unload();
        CrashScreenHook.Unload();
        MuteInBackground.Unload();
        // The generator is aborted before the client is disposed, and disposing the client is the
        // last step of Unload.
        RankedMapGenerator.Abort();
        Client.Dispose();
    }

    /// <summary>
    /// Static, so the lists' contents last for the whole process unless something clears them.
    /// Readonly fixes only the list reference; the lists themselves stay mutable.
    /// </summary>
    private static readonly List<Point> _tilesTurnedOff = [];
    private static readonly List<Point> _tilesTurnedOn = [];

    [System.Serializable]
    private sealed partial class ClientEventHandlers
    {
        /// <summary>
        /// The single shared object whose instance methods below react to server payloads. The many
        /// static delegate fields that follow start null and hold nothing until assigned. Their
        /// names describe only their delegate shape.
        /// </summary>
        public static readonly CelesteRankedModule.ClientEventHandlers Instance = new CelesteRankedModule.ClientEventHandlers();
        public static System.Action Action1;

        public static System.Action Action2;

        public static System.Action Action3;

        public static System.Action Action4;

        public static System.Action Action5;

        public static System.Action Action6;

        public static System.Action Action7;

        public static System.Action Action8;

        public static System.Action Action9;

        public static System.Action Action10;

        public static System.Action Action11;

        public static System.Action Action12;

        public static System.Action Action13;

        public static System.Action Action14;

        public static System.Action Action15;

        public static System.Action Action16;

        /// <summary>
        /// Assembly predicates with the Func&lt;Assembly, bool&gt; shape that LINQ filters such as
        /// Where accept.
        /// </summary>
        public static System.Func<Assembly, bool> AssemblyFilter1;

        public static System.Func<Assembly, bool> AssemblyFilter2;

        public static System.Func<Assembly, bool> AssemblyFilter3;

        public static System.Func<Assembly, bool> AssemblyFilter4;

        public static System.Func<Assembly, bool> AssemblyFilter5;

        public static System.Predicate<string> StringPredicate1;

        /// <summary>
        /// The Func&lt;Instruction, bool&gt; shape is the predicate form that MonoMod's ILCursor
        /// matching methods take.
        /// </summary>
        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch1;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch2;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch3;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch4;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch5;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch6;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch7;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch8;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch9;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch10;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch11;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch12;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch13;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch14;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch15;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch16;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch17;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch18;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch19;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch20;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch21;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch22;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch23;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch24;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch25;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch26;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch27;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch28;

        public static System.Func<Entity, bool> EntityFilter1;

        public static System.Func<Entity, bool> EntityFilter2;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch29;

        public static System.Action Action17;

        public static System.Action Action18;

        public static System.Action Action19;

        public static System.Action Action20;

        public static System.Action Action21;

        public static System.Action Action22;

        public static System.Action Action23;

        public static System.Action Action24;

        public static System.Action Action25;

        public static System.Action Action26;

        public static System.Action Action27;

        public static System.Action Action28;

        public static System.Action Action29;

        public static System.Action Action30;

        public static System.Action Action31;

        public static System.Action Action32;

        public static System.Action Action33;

        public static System.Action Action34;

        public static System.Action Action35;

        public static System.Action Action36;

        public static System.Action Action37;

        public static System.Action Action38;

        public static System.Action Action39;

        public static System.Action Action40;

        public static System.Action Action41;

        public static System.Action Action42;

        public static System.Action Action43;

        public static System.Action Action44;

        public static System.Action Action45;

        public static System.Action Action46;

        public static System.Action Action47;

        public static System.Action Action48;

        public static System.Action Action49;

        public static System.Action Action50;

        public static System.Action Action51;

        public static System.Action Action52;

        public static System.Action Action53;

        public static System.Action Action54;

        public static System.Action Action55;

        public static System.Action Action56;

        public static System.Action Action57;

        /// <summary>
        /// Method predicates, with the same shape as the LINQ filters over reflected MethodInfo
        /// lists.
        /// </summary>
        public static System.Func<MethodInfo, bool> MethodFilter1;

        public static System.Action Action58;

        public static System.Action Action59;

        public static System.Action Action60;

        public static System.Action Action61;

        public static System.Action Action62;

        public static System.Action Action63;

        public static System.Action Action64;

        public static System.Func<Type, IEnumerable<MethodInfo>> MethodSelector1;

        public static System.Func<MethodInfo, bool> MethodFilter2;

        public static System.Action Action65;

        public static System.Action Action66;

        public static System.Action Action67;

        public static System.Action Action68;

        public static System.Action Action69;

        public static System.Action Action70;

        public static System.Action Action71;

        public static System.Action Action72;

        public static System.Action Action73;

        public static System.Func<string, MethodInfo> MethodLookup1;

        public static System.Func<MethodInfo, bool> MethodFilter3;

        public static System.Action Action74;

        public static System.Action Action75;

        public static System.Action Action76;

        public static System.Action Action77;

        public static System.Action Action78;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch30;

        /// <summary>
        /// Slots typed to receive an ILCursor to act on.
        /// </summary>
        public static System.Action<MonoMod.Cil.ILCursor> CursorAction1;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch31;

        public static System.Action<MonoMod.Cil.ILCursor> CursorAction2;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch32;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch33;

        public static System.Action<MonoMod.Cil.ILCursor> CursorAction3;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch34;

        public static System.Action<MonoMod.Cil.ILCursor> CursorAction4;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch35;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch36;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch37;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch38;

        public static System.Action<MonoMod.Cil.ILCursor> CursorAction5;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch39;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch40;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch41;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch42;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch43;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch44;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch45;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch46;

        public static System.Action<MonoMod.Cil.ILCursor> CursorAction6;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch47;

        public static System.Action<MonoMod.Cil.ILCursor> CursorAction7;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch48;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch49;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch50;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch51;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch52;

        public static System.Action<MonoMod.Cil.ILCursor> CursorAction8;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch53;

        public static System.Action<MonoMod.Cil.ILCursor> CursorAction9;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch54;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch55;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch56;

        public static System.Action<MonoMod.Cil.ILCursor> CursorAction10;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch57;

        public static System.Action<MonoMod.Cil.ILCursor> CursorAction11;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch58;

        public static System.Action<MonoMod.Cil.ILCursor> CursorAction12;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch59;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch60;

        public static System.Action Action79;

        public static System.Action Action80;

        public static System.Action Action81;

        public static System.Action Action82;

        public static System.Action Action83;

        public static System.Action Action84;

        public static System.Action Action85;

        public static System.Action Action86;

        public static System.Action Action87;

        public static System.Action Action88;

        public static System.Action Action89;

        public static System.Action Action90;

        public static System.Action Action91;

        public static System.Action Action92;

        public static System.Action Action93;

        public static System.Action Action94;

        public static System.Action Action95;

        public static System.Action Action96;

        public static System.Action Action97;

        public static System.Action Action98;

        public static System.Action Action99;

        public static System.Action Action100;

        public static System.Action Action101;

        public static System.Action Action102;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch61;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch62;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch63;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch64;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch65;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch66;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch67;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch68;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch69;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch70;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch71;

        public static System.Func<Mono.Cecil.Cil.Instruction, bool> InstructionMatch72;

        /// <summary>
        /// Same Func&lt;string, bool&gt; shape as IsCurrentMatch below.
        /// </summary>
        public static System.Func<string, bool> CurrentMatchFilter;

        /// <summary>
        /// Both connected-payload slots share one type, which matches RetryUploadsOnConnected and
        /// CheckWhitelistOnConnected.
        /// </summary>
        public static System.Action<CelesteRanked.Net.S2C_ConnectedPayload> ConnectedRetryUploadsHandler;

        public static System.Action<CelesteRanked.Net.S2C_QueueStatsPayload> QueueStatsHandler;

        public static System.Action<CelesteRanked.Net.S2C_ConnectedPayload> ConnectedWhitelistHandler;

        public static System.Action<CelesteRanked.Net.S2C_MatchFoundPayload> MatchFoundHandler;

        public static System.Action<CelesteRanked.Net.S2C_OpponentForfeitedPayload> OpponentForfeitedHandler;

        public static System.Action<CelesteRanked.Net.S2C_OpponentLeftResultsPayload> OpponentLeftResultsHandler;

        public static System.Action<CelesteRanked.Net.S2C_LobbyJoinedPayload> LobbyJoinedHandler;

        /// <summary>
        /// Five error-payload slots of identical type, told apart only by their numbers.
        /// </summary>
        public static System.Action<CelesteRanked.Net.S2C_ErrorPayload> ErrorHandler1;

        public static System.Action<CelesteRanked.Net.S2C_QueueJoinedPayload> QueueJoinedHandler;

        public static System.Action<CelesteRanked.Net.S2C_QueueLeftPayload> QueueLeftHandler;

        public static System.Action<CelesteRanked.Net.S2C_ErrorPayload> ErrorHandler2;

        public static System.Action<CelesteRanked.Net.S2C_SeasonStatusPayload> SeasonStatusHandler;

        public static System.Action<CelesteRanked.Net.S2C_ErrorPayload> ErrorHandler3;

        public static System.Action<CelesteRanked.Net.S2C_ErrorPayload> ErrorHandler4;

        public static System.Action<CelesteRanked.Net.S2C_ErrorPayload> ErrorHandler5;

        public static System.Action<System.Exception> ExceptionHandler1;

        /// <summary>
        /// C# string equality here is ordinal, and two null ids compare equal. Match is
        /// dereferenced without a null check, so it must be assigned first.
        /// </summary>
        internal bool IsCurrentMatch(string matchId) => CelesteRankedModule.Match.MatchId == matchId;

        /// <summary>
        /// The payload is ignored: every connected message triggers a retry of the pending replay
        /// uploads.
        /// </summary>
        internal void RetryUploadsOnConnected(CelesteRanked.Net.S2C_ConnectedPayload
                       a) => CelesteRanked.Replay.ReplayManager.RetryPendingUploads();

        /// <summary>
        /// Overwrites the stored stats each time, so only the latest payload is kept.
        /// </summary>
        internal void StoreQueueStats(CelesteRanked.Net.S2C_QueueStatsPayload p) => UI.OuiRanked.QueueStats = p;

        /// <summary>
        /// If either whitelist passes, both notices are suppressed. For example, with WhitelistOk
        /// false and LobbyWhitelistOk true the method returns at once, even when the main list has
        /// violations. Only when both fail does it pick a notice.
        /// </summary>
        internal void CheckWhitelistOnConnected(CelesteRanked.Net.S2C_ConnectedPayload p) {
                    if (p.WhitelistOk || p.LobbyWhitelistOk)
                        return;
                    // An out-of-date marker for this mod in either violation list takes priority
                    // over a generic violation. The self-update notice is then raised instead of
                    // the whitelist notice, not alongside it.
                    if (p.WhitelistViolations.Contains("OUTDATED:CelesteRanked") || p.LobbyWhitelistViolations.Contains("OUTDATED:CelesteRanked"))
                        CelesteRankedModule.ShowSelfUpdateNotice = true;
                    else
                        CelesteRankedModule.ShowModWhitelistViolationNotice = true;
                }

        internal void PlayMatchFoundSound(CelesteRanked.Net.S2C_MatchFoundPayload p) {
                    // Messages for any other match id are dropped. Match is read without ?. so it
                    // must be assigned.
                    if (p.MatchId != CelesteRankedModule.Match.MatchId)
                        return;
                    // Comparing with true means only an explicit true picks the custom sound.
                    // Every other value plays the stock event through the MuteInBackground helper.
                    if (p.CustomSound == true) CelesteRanked.UI.CustomSfx.PlayMatchFound();
                    else CelesteRanked.Patches.MuteInBackground.EargasmEvenWhenMuted("event:/char/theo/yolo_fist");
                }

        internal void AnnounceOpponentForfeit(CelesteRanked.Net.S2C_OpponentForfeitedPayload p) {
                    // Posts a fixed system chat line only for the current match. Match is
                    // dereferenced without ?. here, so it must be set.
                    if (p.MatchId == CelesteRankedModule.Match.MatchId) CelesteRanked.Net.ServerEventHandlers.AddSystemChatMessage("Opponent forfeited");
                }

        internal void AnnounceOpponentLeftResults(CelesteRanked.Net.S2C_OpponentLeftResultsPayload p) {
                    // With ?. a missing match turns the right-hand side into null and skips
                    // AddSystemMessage. The posted text is the username followed by " left".
                    if (p.MatchId == CelesteRankedModule.Match?.MatchId) CelesteRankedModule.Match?.AddSystemMessage(p.Username + " left");
                }

        /// <summary>
        /// The payload is ignored: any lobby-joined message opens the lobby waiting room.
        /// </summary>
        internal void EnterLobbyOnJoined(CelesteRanked.Net.S2C_LobbyJoinedPayload
                       a) => OverworldNavigation.EnterLobbyWaitingRoom();
    }
}
