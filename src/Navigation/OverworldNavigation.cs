/*
 * Moves the player between the overworld menus and the shared waiting-room map. Methods that leave
 * a level store a one-shot target in a static field, set CelesteRankedModule.ReturnToRanked and
 * load a new OverworldLoader. OnOverworldLoaderCtor forces the main-menu start mode, and
 * OnMainMenuEnterHook then shows a pending notice or reads and clears the first pending target, in
 * a fixed priority order. Queue and lobby entry build a fresh Session on the waiting-room map and
 * mark its mode with a QLWaitingRoom flag. In a ranked instance the main-menu buttons are rebuilt,
 * and the Update hook keeps the Start label in step with the update state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Celeste.Mod.CelesteRanked.Guards;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Mods;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.Restart;
using Celeste.Mod.CelesteRanked.UI;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.Navigation
{
    /// <summary>
    /// All state here is static. Each pending field is cleared when it is read, which only happens
    /// during a main-menu Enter with ReturnToRanked set, so a value set without loading the
    /// overworld waits for a later visit.
    /// </summary>
    public static class OverworldNavigation
    {
        // Conflict signature the Options button last redirected to the binding menu for.
        // A different signature redirects again.
        private static string _lastRedirectedConflicts;

        /// <summary>
        /// Makes the backup deletion run at most once per process, whether it succeeded or failed.
        /// </summary>
        private static bool _debugSaveBackupCleaned;

        /// <summary>
        /// Makes sure a SaveData exists before a Session is built, by starting Debug Mode data when
        /// none is loaded. The early return means an existing save, including one already running
        /// in Debug Mode, is left alone.
        /// </summary>
        public static void EnsureDebugSave()
        {
            if (SaveData.Instance != null)
                return;
            // Everest's backup holds saves from interrupted sessions; discard it once before
            // Everest offers to load it, but never a save already running in Debug Mode.
            if (!_debugSaveBackupCleaned)
            {
                // Set before the try, so a delete that throws is not retried on later calls.
                _debugSaveBackupCleaned = true;
                try
                {
                    string backup = Path.Combine(UserIO.GetSaveFilePath(), "debug-modsavedata.celeste");
                    if (File.Exists(backup))
                    {
                        File.Delete(backup);
                        Logger.Log(LogLevel.Info, "CelesteRanked", "[SaveData] Cleared stale debug save backup");
                    }
                }
                catch (Exception ex)
                {
                    // A failure is only logged, and Debug Mode initialisation below still runs.
                    Logger.Log(LogLevel.Warn, "CelesteRanked", $"[SaveData] Failed to clear stale debug save backup: {ex.Message}");
                }
            }
            // Runs after the cleanup, so the stale backup is already gone when debug data is set
            // up.
            SaveData.InitializeDebugMode(false);
        }

        public static void KickFromQueueRoomCauseIdleTooLong()
        {
            KickFromQueueRoom(Dialog.Clean("RANKED_QUEUE_IDLE_KICK"));
        }

        /// <summary>
        /// Leaves the queue and stores the message before any scene change. If
        /// ConfirmAbandonedNotice returns true, the player is sent back through
        /// ReturnToRankedOverworld whatever the current scene is. Otherwise the scene only changes
        /// when the current level is the queue mode of the waiting room, so a call from anywhere
        /// else just leaves the message pending.
        /// </summary>
        public static void KickFromQueueRoom(string message)
        {
            CelesteRankedModule.Match.TryLeaveQueue();
            OuiRanked.PendingBlockedMessage = message;
            if (CelesteRankedModule.Match.ConfirmAbandonedNotice())
            {
                ReturnToRankedOverworld();
                return;
            }

            if (Engine.Scene is Level level && QLWaitingRoom.IsQueue(level.Session))
            {
                CelesteRankedModule.ReturnToRanked = true;
                // Unlike ReturnToRankedOverworld, this path does not clear
                // SaveData.Instance.CurrentSession.
                Engine.Scene = new OverworldLoader(Overworld.StartMode.MainMenu);
            }
        }

        /// <summary>
        /// Drops the current session, raises ReturnToRanked and loads the overworld in main-menu
        /// mode. The Enter hook then sees the flag and opens OuiRanked unless another pending
        /// target is set. Exceptions from the scene switch are logged, not rethrown.
        /// </summary>
        public static void ReturnToRankedOverworld()
        {
            try
            {
                if (SaveData.Instance != null)
                    SaveData.Instance.CurrentSession = null;
                CelesteRankedModule.ReturnToRanked = true;
                Engine.Scene = new OverworldLoader(Overworld.StartMode.MainMenu);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Nav] ReturnToRankedOverworld failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Read and cleared by TakePendingMatchDetailId inside the Enter hook.
        /// </summary>
        private static string _returnToMatchDetailId;

        // Lobby draft restored after a relaunch, consumed once at the next main menu.
        // Held in memory rather than in a save field.
        private static global::Celeste.Mod.CelesteRanked.Restart.CustomMapRelaunch.LobbyDraft _pendingLobbyDraft;

        internal static void SetPendingLobbyDraft(global::Celeste.Mod.CelesteRanked.Restart.CustomMapRelaunch.LobbyDraft draft) => _pendingLobbyDraft = draft;

        // a join code to land a custom-aware player on after a Relaunch, consumed once
        // at the next main menu
        private static string _pendingLobbyJoinCode;
        internal static void SetPendingLobbyJoin(string code) => _pendingLobbyJoinCode = code;

        /// <summary>
        /// Reads and clears the code, so it opens the lobby browser at most once. Returns null when
        /// no code is set.
        /// </summary>
        internal static string TakePendingLobbyJoin()
        {
            var code = _pendingLobbyJoinCode;
            _pendingLobbyJoinCode = null;
            return code;
        }

        // Applies and clears the pending draft, returning <c>true</c> when OuiLobbyCreate should
        // open. A map Sid whose area is no longer installed is dropped rather than blocking the room.
        private static bool TryApplyPendingLobbyDraft()
        {
            // Cleared before use, so a draft is applied at most once.
            var draft = _pendingLobbyDraft;
            _pendingLobbyDraft = null;
            if (draft == null)
                return false;

            var lobby = CelesteRankedModule.Lobby;
            lobby.PendingMapSource = draft.MapSource;
            // Clearing first makes the draft replace any earlier pending maps rather than add to
            // them.
            lobby.PendingCustomMaps.Clear();
            int dropped = 0;
            for (int i = 0; i < draft.MapSids.Count; i++)
            {
                string sid = draft.MapSids[i];
                // Only the first character of a side string is used. The side falls back to 'A'
                // when MapSides is shorter or the entry is empty: MapSids ["x","y"] with MapSides
                // ["B"] gives ('x','B') and ('y','A').
                char side = i < draft.MapSides.Count && draft.MapSides[i].Length > 0 ? draft.MapSides[i][0] : 'A';
                // A missing area is counted for the log and skipped. The method still returns true
                // even when every map is dropped, leaving an empty list.
                if (AreaData.Get(sid) == null)
                {
                    dropped++;
                    continue;
                }

                lobby.PendingCustomMaps.Add((sid, side));
            }

            Logger.Log(LogLevel.Info, "CelesteRanked", $"[Relaunch] Restored {lobby.PendingCustomMaps.Count} maps"
                + (dropped > 0 ? $", dropped {dropped} that didn't load" : ""));
            // Raised only on this path, just before the caller goes to OuiLobbyCreate.
            OuiLobbyCreate.RestoringDraft = true;
            return true;
        }

        public static string TakePendingMatchDetailId()
        {
            var id = _returnToMatchDetailId;
            _returnToMatchDetailId = null;
            return id;
        }

        /// <summary>
        /// Works like ReturnToRankedOverworld but also stores the match id. The Enter hook then
        /// opens journal page 2 on that match.
        /// </summary>
        public static void ReturnToMatchDetail(string matchId)
        {
            try
            {
                if (SaveData.Instance != null)
                    SaveData.Instance.CurrentSession = null;
                _returnToMatchDetailId = matchId;
                CelesteRankedModule.ReturnToRanked = true;
                Engine.Scene = new OverworldLoader(Overworld.StartMode.MainMenu);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Nav] ReturnToMatchDetail failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Works like ReturnToMatchDetail, but for a lobby. In the Enter hook a pending match id is
        /// checked first, so a lobby id set at the same time waits until a later return.
        /// </summary>
        public static void ReturnToLobbyDetail(string lobbyId)
        {
            try
            {
                if (SaveData.Instance != null)
                    SaveData.Instance.CurrentSession = null;
                _returnToLobbyDetailId = lobbyId;
                CelesteRankedModule.ReturnToRanked = true;
                Engine.Scene = new OverworldLoader(Overworld.StartMode.MainMenu);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Nav] ReturnToLobbyDetail failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Stores the lobby id without changing scene. It only takes effect at the next Enter that
        /// has ReturnToRanked set.
        /// </summary>
        internal static void SetPendingLobbyDetail(string lobbyId) => _returnToLobbyDetailId = lobbyId;

        // Lobby whose detail page the journal reopens on the next return to the main menu.
        private static string _returnToLobbyDetailId;

        /// <summary>
        /// The checks run in order. A closed season stores the message and joins nothing. A null
        /// match or a refused join stops here. A missing waiting-room map undoes the join. A
        /// pending gym room goes straight into the room. Otherwise a queue join is sent, and the
        /// room is entered later through OnQueueJoined.
        /// </summary>
        public static void EnterQueue()
        {
            string closedMessage = OuiRanked.QueueClosedMessage(CelesteRankedModule.SeasonStatus);
            if (closedMessage != null)
            {
                OuiRanked.PendingBlockedMessage = closedMessage;
                return;
            }

            var match = CelesteRankedModule.Match;
            if (match == null || !match.TryJoinQueue())
                return;

            AreaData area = AreaData.Get(QLWaitingRoom.Sid);
            if (area == null)
            {
                Logger.Log(LogLevel.Error, "CelesteRanked", $"[Queue] Map '{QLWaitingRoom.Sid}' not found. Cannot enter waiting room");
                // Undoes the local join made above, since there is no room to wait in.
                match.TryLeaveQueue();
                return;
            }

            if (TryEnterGym(area))
                return;

            // GetValueOrDefault sends 0 when the player has no Elo yet.
            CelesteRankedModule.Client?.SendQueueJoin(match.PlayerElo.GetValueOrDefault());
            Logger.Log(LogLevel.Info, "CelesteRanked", "[Queue] Queue join sent, waiting for the server");
        }

        /// <summary>
        /// Clear runs before the room check, so a gym room that isn't on the map is dropped, not
        /// retried, and the caller falls back to the normal queue.
        /// </summary>
        private static bool TryEnterGym(AreaData area)
        {
            string room = RankUpGym.Pending;
            if (room == null)
                return false;

            RankUpGym.Clear();
            // Looks the room up in the first mode's map data. A null mode or null MapData also
            // counts as missing.
            if (area.Mode[0]?.MapData?.Get(room) == null)
            {
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Gym] {room} isnt in the q room map, q normally");
                return false;
            }

            QueuePause.StartInGym();
            GoToWaitingRoom(true, "[Gym]", "Entering " + room + " with the q paused", room);
            return true;
        }

        public static void OnQueueJoined()
        {
            GoToWaitingRoom(true, "[Queue]", "Server confirmed queue. Entering waiting room");
        }

        public static void ReenterQueueRoom()
        {
            GoToWaitingRoom(true, "[Queue]", "Rentering queue waiting room");
        }

        public static void EnterLobbyWaitingRoom()
        {
            GoToWaitingRoom(false, "[Lobby]", "Entering lobby waiting room");
        }

        /// <summary>
        /// Each entry point funnels through here. The setup order is: ensure a save, drop the old
        /// session, turn the speedrun clock off, apply assist defaults in a ranked instance,
        /// release text-field input blocking, then enter a new session. The queue argument picks
        /// which QLWaitingRoom flag marks the session.
        /// </summary>
        private static void GoToWaitingRoom(bool queue, string tag, string enterLog, string gymRoom = null)
        {
            AreaData area = AreaData.Get(QLWaitingRoom.Sid);
            if (area == null)
            {
                Logger.Log(LogLevel.Error, "CelesteRanked", $"{tag} Map '{QLWaitingRoom.Sid}' not found. Cannot enter waiting room");
                return;
            }

            // LevelEnter.Go works on SaveData.Instance, so a save must exist before the session is
            // entered.
            EnsureDebugSave();
            if (SaveData.Instance != null)
                SaveData.Instance.CurrentSession = null;
            DisableVanillaSpeedrunClock();
            if (CelesteRankedModule.IsRankedInstance)
                RaceIntegrityGuard.EnforceRankedAssistDefaults();
            TextInputField.BlockGameInput(false);

            Logger.Log(LogLevel.Info, "CelesteRanked", $"{tag} {enterLog}");
            // Always opens the Normal mode of the waiting-room map.
            var session = new Session(area.ToKey(AreaMode.Normal));
            QLWaitingRoom.MarkSession(session, queue);
            // A gym room starts the session in that room rather than at the map start, and sets
            // the pause_queue flag on the session.
            if (gymRoom != null)
            {
                session.Level = gymRoom;
                session.StartedFromBeginning = false;
                session.SetFlag("pause_queue");
            }
            LevelEnter.Go(session, false);
        }

        public static void DisableVanillaSpeedrunClock()
        {
            // Writes the global setting directly, so it stays off after leaving the room as well.
            Settings.Instance.SpeedrunClock = SpeedrunType.Off;
        }

        /// <summary>
        /// While ReturnToRanked is set, an AreaComplete start is changed to MainMenu so that the
        /// main-menu Enter hook runs and routes the player. Other start modes, and all modes while
        /// the flag is clear, pass through unchanged.
        /// </summary>
        public static void OnOverworldLoaderCtor(On.Celeste.OverworldLoader.orig_ctor orig, OverworldLoader self, Overworld.StartMode startMode, HiresSnow snow)
        {
            if (CelesteRankedModule.ReturnToRanked
                && (startMode == Overworld.StartMode.MainMenu || startMode == Overworld.StartMode.AreaComplete))
            {
                startMode = Overworld.StartMode.MainMenu;
            }
            orig(self, startMode, snow);
        }

        /// <summary>
        /// Notices are checked in a fixed priority order. Each one adds a LockedOverlay and ends
        /// without running the vanilla Enter, and one-shot flags are cleared when their notice is
        /// shown. Account steps come next, then the ReturnToRanked routing. Only when none of these
        /// apply does the vanilla Enter run.
        /// </summary>
        public static IEnumerator OnMainMenuEnterHook(On.Celeste.OuiMainMenu.orig_Enter orig, OuiMainMenu self, Oui from)
        {
            if (CelesteRankedModule.ShowAlphaLockedNotice)
            {
                CelesteRankedModule.ShowAlphaLockedNotice = false;
                self.Overworld.Add(new LockedOverlay("RANKED_NOTICE_ALPHA_LOCKED", null, null, null));
                yield break;
            }

            // VersionMismatch is not reset here, so this overlay comes back on every menu entry
            // while it holds.
            if (CelesteRankedModule.ShowSelfUpdateNotice || CelesteRankedModule.Match.VersionMismatch)
            {
                CelesteRankedModule.ShowSelfUpdateNotice = false;
                self.Overworld.Add(new LockedOverlay(
                    "RANKED_NOTICE_UPDATE_REQUIRED",
                    "You have v" + ModUpdater.InstalledVersion + ". Restart and everest will install the update automatically",
                    Dialog.Clean("RANKED_MENU_RESTART_UPDATE"),
                    () =>
                    {
                        // With a cached whitelist the restart starts at once. Otherwise the press
                        // only starts fetching the whitelist, and a later press can restart.
                        HashSet<string> whitelist = RankedRestart.CachedWhitelist;
                        if (whitelist != null)
                        {
                            RankedRestart.BeginRestartToRanked(Engine.Scene, whitelist, null);
                            return;
                        }
                        RankedRestart.PrefetchWhitelist();
                    }));
                yield break;
            }

            if (CelesteRankedModule.ShowModWhitelistViolationNotice)
            {
                CelesteRankedModule.ShowModWhitelistViolationNotice = false;
                // A null match or null list gives an empty sequence. The mod's own outdated entry
                // is filtered out, so a list holding only that entry becomes empty.
                List<string> violations = (CelesteRankedModule.Match?.WhitelistViolations ?? Array.Empty<string>())
                    .Where(v => v != "OUTDATED:CelesteRanked")
                    .ToList();
                self.Overworld.Add(new LockedOverlay(ModViolationText.TitleKey(violations), ModViolationText.Describe(violations), null, null));
                yield break;
            }

            string connectionNotice = CelesteRankedModule.PendingConnectionNotice;
            if (connectionNotice != null)
            {
                // Both notice fields are cleared together, so the detail never outlives its
                // notice.
                string detail = CelesteRankedModule.PendingConnectionNoticeDetail;
                CelesteRankedModule.PendingConnectionNotice = null;
                CelesteRankedModule.PendingConnectionNoticeDetail = null;
                self.Overworld.Add(new LockedOverlay(connectionNotice, detail, null, null));
                yield break;
            }

            if (CelesteRankedModule.ShowDebugModeLockedNotice)
            {
                CelesteRankedModule.ShowDebugModeLockedNotice = false;
                self.Overworld.Add(new LockedOverlay("RANKED_NOTICE_DEBUG_MODE", null, null, null));
                yield break;
            }

            // Neither of these account checks clears anything, so the redirect repeats on every
            // entry until the underlying state changes.
            if (CelesteRankedModule.NeedsSteamLink)
            {
                self.Visible = false;
                self.Overworld.Goto<OuiSteamLink>();
                yield break;
            }

            if (CelesteRankedModule.Match.PlayerId != null && !CelesteRankedModule.Match.UsernameConfirmed)
            {
                self.Visible = false;
                self.Overworld.Goto<OuiUsernamePicker>();
                yield break;
            }

            if (CelesteRankedModule.ReturnToRanked)
            {
                // The flag is cleared first, so it is used up whichever screen the routing picks.
                CelesteRankedModule.ReturnToRanked = false;
                self.Visible = false;
                // Routing priority is casual, match detail, lobby detail, lobby draft, join code,
                // and OuiRanked as the fallback. Only the first matching target is read, so any
                // others stay pending.
                if (CasualMode.TakeReturnToMenu())
                {
                    self.Overworld.Goto<OuiCasualCreate>();
                    yield break;
                }

                string matchId = TakePendingMatchDetailId();
                if (matchId != null)
                {
                    // Match detail and lobby detail both use journal page 2 and differ only in
                    // which id is requested.
                    OuiRankedJournal.RequestedPage = 2;
                    OuiRankedJournal.RequestedMatchId = matchId;
                    self.Overworld.Goto<OuiRankedJournal>();
                    yield break;
                }

                if (_returnToLobbyDetailId != null)
                {
                    OuiRankedJournal.RequestedPage = 2;
                    OuiRankedJournal.RequestedLobbyId = _returnToLobbyDetailId;
                    _returnToLobbyDetailId = null;
                    self.Overworld.Goto<OuiRankedJournal>();
                    yield break;
                }

                if (TryApplyPendingLobbyDraft())
                {
                    self.Overworld.Goto<OuiLobbyCreate>();
                    yield break;
                }

                string joinCode = TakePendingLobbyJoin();
                if (joinCode != null)
                {
                    OuiLobbyBrowser.PendingAutoJoinCode = joinCode;
                    self.Overworld.Goto<OuiLobbyBrowser>();
                    yield break;
                }

                self.Overworld.Goto<OuiRanked>();
                yield break;
            }

            // The vanilla Enter is replayed by stepping its enumerator and forwarding each yielded
            // value, so its timing is unchanged.
            IEnumerator inner = orig(self, from);
            while (inner.MoveNext())
                yield return inner.Current;
        }

        /// <summary>
        /// Outside a ranked instance, the only change is an optional launch button. In a ranked
        /// instance the first and last buttons are kept, every button between them is removed, and
        /// new buttons are inserted from index 1: journal, wiki, options, then mod options if any,
        /// credits, and a return-to-modded button if allowed.
        /// </summary>
        public static void OnMainMenuCreateButtons(OuiMainMenu menu, List<MenuButton> buttons)
        {
            if (!CelesteRankedModule.IsRankedInstance)
            {
                if (RankedRestart.CanLaunchRanked)
                {
                    RankedRestart.PrefetchWhitelist();
                    var launchButton = new RankedMenuButton("RANKED_MENU_LAUNCH_RANKED", "menu/celesteranked", menu, Vector2.Zero, Vector2.Zero,
                        () => RankedRestart.RequestLaunchRanked(menu.Overworld),
                        () => RankedRestart.ServerUnreachable ? Dialog.Clean("RANKED_SERVER_UNREACHABLE") : null);
                    // Inserting at Count - 1 places the button just before the final one.
                    buttons.Insert(buttons.Count - 1, launchButton);
                }
                return;
            }

            // Kept so SyncStartLabel can relabel it later.
            _startButton = buttons[0];
            SetStartLabel(Dialog.Clean("RANKED_MENU_START"));
            buttons[0].OnConfirm = () =>
            {
                // While an update is needed, Start only plays the invalid sound and stays on the
                // menu.
                if (ModUpdater.NeedsUpdate)
                {
                    Audio.Play("event:/ui/main/button_invalid");
                    return;
                }
                Audio.Play("event:/ui/main/button_select");
                menu.Overworld.Goto<OuiRanked>();
            };

            // Walks down from Count - 2 to 1, so removing one entry does not shift the indices
            // still to visit. With six buttons, indices 4 to 1 go and only the first and last
            // remain. RemoveSelf also detaches each button from the scene.
            for (int i = buttons.Count - 2; i >= 1; i--)
            {
                buttons[i].RemoveSelf();
                buttons.RemoveAt(i);
            }

            int index = 1;
            MainMenuSmallButton button = new MainMenuSmallButton("RANKED_MENU_JOURNAL", "menu/journal", menu, Vector2.Zero, Vector2.Zero, () =>
            {
                Audio.Play("event:/ui/main/button_select");
                OuiRankedJournal.RequestedPage = 0;
                menu.Overworld.Goto<OuiRankedJournal>();
            });
            buttons.Insert(index, button);

            index++;
            button = new MainMenuSmallButton("RANKED_MENU_WIKI", "menu/rmx2", menu, Vector2.Zero, Vector2.Zero, () =>
            {
                // The sound shows whether the link opened.
                Audio.Play(WebLink.TryOpen("https://wiki.climbladder.example") ? "event:/ui/main/button_select" : "event:/ui/main/button_invalid");
            });
            buttons.Insert(index, button);

            index++;
            button = new RankedMenuButton("RANKED_MENU_OPTIONS", "menu/options", menu, Vector2.Zero, Vector2.Zero, () =>
            {
                Audio.Play("event:/ui/main/button_select");
                // A redirect happens only once per conflict signature. The first press with
                // conflicts opens a binding menu, later presses with the same signature open
                // OuiRankedOptions, and a changed signature redirects again.
                string signature = KeybindDefaults.ConflictSignature;
                bool redirect = KeybindDefaults.HasAnyConflicts && signature != _lastRedirectedConflicts;
                if (redirect)
                    _lastRedirectedConflicts = signature;
                if (!redirect)
                {
                    menu.Overworld.Goto<OuiRankedOptions>();
                    return;
                }

                if (KeybindDefaults.HasConflicts)
                {
                    // The main menu loses focus while the binding UI is open. OnClose gives focus
                    // back and saves settings.
                    menu.Focused = false;
                    Scene scene = Engine.Scene;
                    var keyboardMenu = new ModuleSettingsKeyboardConfigUI(CelesteRankedModule.Instance);
                    keyboardMenu.OnClose = () =>
                    {
                        menu.Focused = true;
                        CelesteRankedModule.Instance.SaveSettings();
                    };
                    // Preselects the row of the first conflict. A negative row keeps the menu's
                    // default selection.
                    int row = KeybindDefaults.ComputeBindingRowIndex(KeybindDefaults.Conflicts[0]);
                    if (row >= 0)
                        keyboardMenu.Selection = row;
                    KeybindDefaults.InsertConflictWarnings(keyboardMenu);
                    scene.Add(keyboardMenu);
                    // Flushes the scene's pending entity list at end of frame, so the new menu
                    // joins the scene without waiting for the next update.
                    scene.OnEndOfFrame += () => scene.Entities.UpdateLists();
                    return;
                }

                if (KeybindDefaults.HasControllerConflicts)
                {
                    // The controller menu is reached only when there are no keyboard conflicts. It
                    // is set up the same way as the keyboard menu.
                    menu.Focused = false;
                    Scene scene = Engine.Scene;
                    var buttonMenu = new ModuleSettingsButtonConfigUI(CelesteRankedModule.Instance);
                    buttonMenu.OnClose = () =>
                    {
                        menu.Focused = true;
                        CelesteRankedModule.Instance.SaveSettings();
                    };
                    int row = KeybindDefaults.ComputeBindingRowIndex(KeybindDefaults.ControllerConflicts[0]);
                    if (row >= 0)
                        buttonMenu.Selection = row;
                    KeybindDefaults.InsertControllerConflictWarnings(buttonMenu);
                    scene.Add(buttonMenu);
                    scene.OnEndOfFrame += () => scene.Entities.UpdateLists();
                }
            }, () => KeybindDefaults.HasAnyConflicts ? Dialog.Clean("RANKED_KEYBIND_CONFLICT_SUBTEXT") : null);
            buttons.Insert(index, button);

            if (OuiRankedModOptions.AnyModHasOptions(false))
            {
                index++;
                button = new MainMenuSmallButton("menu_modoptions", "menu/modoptions_new", menu, Vector2.Zero, Vector2.Zero, () =>
                {
                    Audio.Play("event:/ui/main/button_select");
                    Audio.Play("event:/ui/main/whoosh_large_in");
                    menu.Overworld.Goto<OuiRankedModOptions>();
                });
                buttons.Insert(index, button);
            }

            index++;
            button = new MainMenuSmallButton("RANKED_MENU_CREDITS", "menu/credits", menu, Vector2.Zero, Vector2.Zero, () =>
            {
                Audio.Play("event:/ui/main/button_select");
                Audio.Play("event:/ui/main/whoosh_large_in");
                menu.Overworld.Goto<OuiCredits>();
            });
            buttons.Insert(index, button);

            if (RankedRestart.CanReturnToModded)
            {
                index++;
                button = new MainMenuSmallButton("RANKED_MENU_RETURN_TO_MODDED", "menu/exit", menu, Vector2.Zero, Vector2.Zero,
                    () => RankedRestart.RequestReturnToModded(menu.Overworld));
                buttons.Insert(index, button);
            }
        }

        // Main menu Start button, relabelled while an update is required.
        private static global::Celeste.MenuButton _startButton;
        /// <summary>
        /// Caches the label state last applied, so SyncStartLabel writes only when the update state
        /// changes.
        /// </summary>
        private static bool _startShowsUpdate;

        /// <summary>
        /// Only a MainMenuClimb button is relabelled. Any other button type is left as it is.
        /// </summary>
        private static void SetStartLabel(string label)
        {
            if (_startButton is MainMenuClimb climb)
                climb.label = label;
        }

        /// <summary>
        /// Runs every focused frame, but returns early until ModUpdater.NeedsUpdate differs from
        /// the cached state. "UPDATE" is literal text rather than a dialog key.
        /// </summary>
        private static void SyncStartLabel()
        {
            if (_startButton == null)
                return;
            bool needsUpdate = ModUpdater.NeedsUpdate;
            if (needsUpdate == _startShowsUpdate)
                return;
            _startShowsUpdate = needsUpdate;
            SetStartLabel(needsUpdate ? "UPDATE" : Dialog.Clean("RANKED_MENU_START"));
        }

        /// <summary>
        /// The vanilla update runs first. The ranked extras run only in a ranked instance with the
        /// menu focused. When ModUpdateCheck.TryApply returns true, the label sync and the journal
        /// shortcut are skipped for that frame.
        /// </summary>
        public static void OnMainMenuUpdateHook(On.Celeste.OuiMainMenu.orig_Update orig, OuiMainMenu self)
        {
            orig(self);
            if (!CelesteRankedModule.IsRankedInstance || !self.Focused)
                return;
            if (ModUpdateCheck.TryApply(self.Overworld))
                return;

            SyncStartLabel();
            if (Input.MenuJournal.Pressed)
            {
                Audio.Play("event:/ui/main/button_select");
                // The journal shortcut opens page 1, while the journal button opens page 0.
                OuiRankedJournal.RequestedPage = 1;
                self.Overworld.Goto<OuiRankedJournal>();
            }
        }
    }

    /// <summary>
    /// The shared waiting room map, used both for the queue and for lobbies.
    /// </summary>
    internal static class QLWaitingRoom
    {
        public const string Sid = "telsalio/RankedLobby/lobby";

        // The room serves two modes, told apart by a session flag: the queue wait
        // and the lobby room.
        private const string QueueFlag = "celesteranked_queue_room";
        private const string LobbyFlag = "celesteranked_lobby_room";

        /// <summary>
        /// Sets one mode flag on the session and does not clear the other.
        /// </summary>
        public static void MarkSession(Session session, bool queue) =>
            session.SetFlag(queue ? QueueFlag : LobbyFlag);

        /// <summary>
        /// Matches on the area SID alone. A null session gives a null SID, which never equals Sid,
        /// so the result is false.
        /// </summary>
        public static bool IsAny(Session session) =>
            session?.Area.SID == Sid;

        /// <summary>
        /// Both checks require the waiting-room SID as well as their own flag, so a flag on another
        /// map's session is ignored.
        /// </summary>
        public static bool IsQueue(Session session) =>
            IsAny(session) && session.GetFlag(QueueFlag);

        public static bool IsLobby(Session session) =>
            IsAny(session) && session.GetFlag(LobbyFlag);
    }
}
