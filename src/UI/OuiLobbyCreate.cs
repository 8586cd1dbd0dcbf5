/*
 * Runs the create-lobby screen, a TextMenu whose options write straight into the lobby FSM's
 * pending settings. SyncVisibility works out from those settings which rows show, whether the
 * max-player slider is locked and whether Create is enabled. Update polls the map-code and
 * map-pool checks and resyncs when their revision counters move. Render draws a dimmed backdrop, a
 * status line under Create and a restart notice. Confirm either sends a lobby create and waits for
 * a server error, or, for custom maps whose mods aren't loaded, holds to start a restart that
 * carries a draft.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Restart;
using Celeste.Mod.CelesteRanked.Mods;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.Generation;

namespace Celeste.Mod.CelesteRanked.UI
{
    /// <summary>
    /// Create-lobby config screen. Confirm sends a lobby create with the
    /// values carried in the lobby FSM.
    /// </summary>
    public class OuiLobbyCreate : Oui
    {
        /// <summary>
        /// Built anew on each Enter and nulled on Leave. While null, Update, Render and
        /// SyncVisibility do nothing.
        /// </summary>
        TextMenu _menu;

        // Restart-with-mods state for this create menu.
        readonly List<string> _restartMods = new List<string>();

        /// <summary>
        /// Set once a create request is sent. It disables Create and swaps its label until
        /// OnServerError clears it. Enter resets it too, so a request still in flight when the
        /// screen is left is forgotten.
        /// </summary>
        bool _creating;
        /// <summary>
        /// Last server error message for a create. Render shows it in place of any map-check
        /// status. It is cleared when a new create is sent or when the map pool exclusions change.
        /// </summary>
        string _createError;

        /// <summary>
        /// Rows are kept as fields so SyncVisibility can toggle their visibility, labels and
        /// disabled state after BuildMenu has built them.
        /// </summary>
        TextMenu.Option<string> _visibilityOption;
        TextMenu.Option<string> _mapSourceOption;
        TextMenu.OnOff _seededOption;
        TextMenu.Button _mapCodeButton;
        TextMenu.Option<string> _tierOption;
        TextMenu.Option<string> _subTierOption;
        TextMenu.Option<string> _dashesOption;
        TextMenu.Button _mapPoolButton;
        CenteredSubHeader _customSelectionLabel;
        TextMenu.Button _browseButton;
        TextMenu.Button _viewSelectedButton;
        TextMenu.Option<string> _finishTypeOption;
        TextMenu.Option<int?> _timeoutOption;
        TextMenu.OnOff _replaysOption;
        TextMenu.Option<string> _raceTypeOption;
        TextMenu.Slider _maxPlayersOption;
        /// <summary>
        /// Typed as a plain Item because it holds either a HoldButton or a TextMenu.Button, chosen
        /// in BuildMenu.
        /// </summary>
        TextMenu.Item _createButton;

        /// <summary>
        /// Timeout choices in seconds. The first (30) becomes the default when the finish type
        /// switches to wait_all.
        /// </summary>
        static readonly int?[] TimeoutChoices = { 30, 60, 120, 300 };

        /// <summary>
        /// Last check revisions seen by Update. A change in either one triggers SyncVisibility.
        /// They start at -1 and are not reset on Enter.
        /// </summary>
        int _mapCodeRevision = -1;
        int _mapPoolRevision = -1;

        /// <summary>
        /// True only while the cursor is on the create button. Render uses it to show the restart
        /// notice just then.
        /// </summary>
        bool CreateSelected => _menu != null && _createButton != null && _menu.Current == _createButton;

        /// <summary>
        /// Screens opened from this menu. Returning from one of them keeps the pending draft
        /// instead of resetting it.
        /// </summary>
        static bool IsLobbyConfigSubScreen(Oui from)
        {
            return from is OuiLobbyCustomMapBrowser
                || from is OuiLobbyViewSelectedMaps
                || from is OuiLobbyMapCodeEntry;
        }

        /// <summary>
        /// When set, the next entry keeps the draft settings rather than
        /// resetting them to defaults.
        /// </summary>
        internal static bool RestoringDraft;

        /// <summary>
        /// Order matters here. Pending settings are reset or kept first, because BuildMenu reads
        /// them to preselect each option. SyncVisibility needs _menu assigned, since it returns
        /// early while _menu is null. The menu starts at alpha 0 and unfocused, and then OuiFade.In
        /// fades it in.
        /// </summary>
        public override System.Collections.IEnumerator Enter(Oui from)
        {
            if (RestoringDraft)
            {
                // The flag is cleared here, so only the one entry that follows skips the reset.
                RestoringDraft = false;
            }
            else if (!IsLobbyConfigSubScreen(from))
            {
                // Fresh entry; coming back from a sub-screen keeps the draft.
                CelesteRankedModule.Lobby.ResetPendingSettings();
            }
            _creating = false;
            _menu = BuildMenu();
            if (CelesteRankedModule.Client != null)
            {
                // Paired with Unsubscribe in Leave and Removed. If there is no client at entry,
                // nothing is subscribed and create errors will not reach this screen.
                CelesteRankedModule.Client.OnError += OnServerError;
            }
            // Hides the rows that don't apply to the current pending settings before the menu is
            // added and faded in.
            SyncVisibility();
            Scene.Add(_menu);
            Visible = true;
            _menu.Alpha = 0f;
            _menu.Focused = false;
            yield return OuiFade.In(_menu);
        }

        public override System.Collections.IEnumerator Leave(Oui next)
        {
            // Unsubscribing before the fade stops errors that arrive during fade-out from changing
            // a closing screen.
            Unsubscribe();
            yield return OuiFade.Out(_menu);
            Visible = false;
            _menu?.RemoveSelf();
            _menu = null;
        }

        public override void Removed(Scene scene)
        {
            // Also unsubscribes here for the case where the screen is removed without a Leave.
            // Removing a handler that isn't subscribed does nothing to a C# event.
            Unsubscribe();
            base.Removed(scene);
        }

        void Unsubscribe()
        {
            if (CelesteRankedModule.Client != null)
            {
                CelesteRankedModule.Client.OnError -= OnServerError;
            }
        }

        /// <summary>
        /// The map code is checked only for a ranked, seeded setup whose pending settings are
        /// valid.
        /// </summary>
        static bool SeededCodeEntered(LobbyFsm lobby)
        {
            return lobby.PendingMapSource == "ranked_maps" && lobby.PendingSeeded && lobby.PendingSettingsValid;
        }

        /// <summary>
        /// Ranked but unseeded: the map pool check applies to this case, not the map code check.
        /// </summary>
        static bool UnseededRanked(LobbyFsm lobby)
        {
            return lobby.PendingMapSource == "ranked_maps" && !lobby.PendingSeeded;
        }

        /// <summary>
        /// Runs each frame while the screen is visible. It asks the applicable check to cover the
        /// current inputs, then compares revisions to decide whether the menu must be resynced.
        /// </summary>
        public override void Update()
        {
            base.Update();
            if (!Visible || _menu == null) return;
            var lobby = CelesteRankedModule.Lobby;
            if (SeededCodeEntered(lobby))
            {
                MapCodeCheck.EnsureFor(lobby.PendingMapCode);
            }
            if (UnseededRanked(lobby))
            {
                // The exclusions are passed as a new array copy of the pending list on every call.
                MapPoolCheck.EnsureFor(
                    lobby.PendingTier,
                    lobby.PendingSubTier,
                    lobby.PendingDashes,
                    lobby.PendingBerries,
                    lobby.PendingExcludedMaps.ToArray());
            }
            // Comparing revisions means SyncVisibility runs only when a check's result changes,
            // not on every frame.
            if (_mapCodeRevision != MapCodeCheck.Revision || _mapPoolRevision != MapPoolCheck.Revision)
            {
                _mapCodeRevision = MapCodeCheck.Revision;
                _mapPoolRevision = MapPoolCheck.Revision;
                SyncVisibility();
            }
        }

        /// <summary>
        /// Returns the status text for whichever check applies: a fixed message while it runs,
        /// otherwise its Problem. A null Problem, or a custom source, draws nothing.
        /// </summary>
        static string MapCodeStatus(LobbyFsm lobby)
        {
            if (SeededCodeEntered(lobby))
            {
                return MapCodeCheck.Checking ? "Checking map code..." : MapCodeCheck.Problem;
            }
            if (UnseededRanked(lobby))
            {
                return MapPoolCheck.Checking ? "Checking map pool..." : MapPoolCheck.Problem;
            }
            return null;
        }

        /// <summary>
        /// Finds the screen Y of the create button's bottom edge. It starts at the menu's top edge
        /// (Position.Y minus Justify.Y times Height) and adds each visible item's height and
        /// spacing. It stops right after the create button, so no spacing follows it. Example:
        /// Position.Y 540, Justify.Y 0.5 and Height 800 give a start of 140.
        /// </summary>
        float CreateButtonBottom()
        {
            float y = _menu.Position.Y - _menu.Justify.Y * _menu.Height;
            foreach (var item in _menu.Items)
            {
                if (!item.Visible) continue;
                y += item.Height();
                if (item == _createButton) break;
                y += _menu.ItemSpacing;
            }
            return y;
        }

        /// <summary>
        /// Only errors that arrive while a create is pending count as a create failure. Clearing
        /// _creating lets SyncVisibility enable Create again, and the message then shows under it.
        /// </summary>
        void OnServerError(S2C_ErrorPayload p)
        {
            if (!_creating) return;
            _creating = false;
            _createError = p.Message;
            Audio.Play(SFX.ui_main_button_invalid);
            SyncVisibility();
        }

        /// <summary>
        /// The full 1920x1080 backdrop is 55% black scaled by the menu alpha, so it fades with the
        /// menu. The status text sits 10px under the create button, but never lower than Y 1020.
        /// </summary>
        public override void Render()
        {
            if (!Visible || _menu == null) return;
            float a = Math.Clamp(_menu.Alpha, 0f, 1f);
            Draw.Rect(0f, 0f, 1920f, 1080f, Color.Black * 0.55f * a);
            base.Render();
            string status = _createError ?? MapCodeStatus(CelesteRankedModule.Lobby);
            if (status != null)
            {
                ActiveFont.DrawOutline(
                    status,
                    new Vector2(960f, Math.Min(CreateButtonBottom() + 10f, 1020f)),
                    new Vector2(0.5f, 0f),
                    Vector2.One * 0.42f,
                    Color.OrangeRed * a,
                    1.5f,
                    Color.Black * 0.6f * a);
            }
            // The restart notice shows only when the picked maps need mods that aren't loaded and
            // the cursor is on Create.
            if (_restartMods.Count == 0 || !CreateSelected) return;
            // Placed 40px below the menu's lower half-height mark, with Y capped at 970. The
            // second line sits 34px lower.
            float noticeY = Math.Min(_menu.Position.Y + _menu.Height / 2f + 40f, 970f);
            ActiveFont.DrawOutline(
                $"Needs maps this instance hasn't loaded: {string.Join(", ", _restartMods)}",
                new Vector2(960f, noticeY),
                new Vector2(0.5f, 0f),
                Vector2.One * 0.42f,
                Color.Gold * a,
                1.5f,
                Color.Black * 0.6f * a);
            ActiveFont.DrawOutline(
                $"Hold Confirm for {OuiLobbyCreate.CreateRestartHoldSeconds:0}s to restart and create. You won't be able to queue until you restart back.",
                new Vector2(960f, noticeY + 34f),
                new Vector2(0.5f, 0f),
                Vector2.One * 0.38f,
                Color.White * 0.6f * a,
                1f,
                Color.Black * 0.4f * a);
        }

        /// <summary>
        /// How long Create must be held to restart. The notice formats it with "0", so it reads
        /// "2s".
        /// </summary>
        const float CreateRestartHoldSeconds = 2f;

        /// <summary>
        /// Each option is preselected from the matching pending value, and its Change callback
        /// writes back to the lobby at once. Callbacks that affect other rows also call
        /// SyncVisibility. The order of the Add calls sets the menu order, and CreateButtonBottom
        /// walks items in that order.
        /// </summary>
        TextMenu BuildMenu()
        {
            var lobby = CelesteRankedModule.Lobby;
            var menu = new TextMenu();
            menu.Add(new TextMenu.Header(Dialog.Clean("RANKED_CREATE_LOBBY")));

            _visibilityOption = new TextMenu.Option<string>(Dialog.Clean("RANKED_LOBBY_VISIBILITY_LABEL"));
            _visibilityOption.Add(Dialog.Clean("RANKED_LOBBY_VISIBILITY_PUBLIC"), "public", lobby.PendingVisibility == "public");
            _visibilityOption.Add(Dialog.Clean("RANKED_LOBBY_VISIBILITY_CODE_ONLY"), "code_only", lobby.PendingVisibility == "code_only");
            _visibilityOption.Change(v => lobby.PendingVisibility = v);
            menu.Add(_visibilityOption);

            _mapSourceOption = new TextMenu.Option<string>(Dialog.Clean("RANKED_LOBBY_MAPSOURCE_LABEL"));
            _mapSourceOption.Add(Dialog.Clean("RANKED_LOBBY_MAPSOURCE_RANKED"), "ranked_maps", lobby.PendingMapSource == "ranked_maps");
            _mapSourceOption.Add(Dialog.Clean("RANKED_LOBBY_MAPSOURCE_CUSTOM"), "custom", lobby.PendingMapSource == "custom");
            _mapSourceOption.Change(v => { lobby.PendingMapSource = v; SyncVisibility(); });
            menu.Add(_mapSourceOption);

            _seededOption = new TextMenu.OnOff(Indent(Dialog.Clean("RANKED_LOBBY_SEEDED")), lobby.PendingSeeded);
            _seededOption.Change(v => { lobby.PendingSeeded = v; SyncVisibility(); });
            menu.Add(_seededOption);

            // Opens the map code entry screen. Coming back from it keeps the draft, and BuildMenu
            // then shows the updated code.
            _mapCodeButton = new TextMenu.Button(MapCodeLabel(lobby)) { AlwaysCenter = true };
            _mapCodeButton.Pressed(() =>
            {
                Audio.Play(SFX.ui_main_button_select);
                this.Overworld.Goto<OuiLobbyMapCodeEntry>();
            });
            menu.Add(_mapCodeButton);

            _tierOption = new TextMenu.Option<string>(Indent(Dialog.Clean("RANKED_LOBBY_TIER")));
            // The tier values are also the labels. If PendingTier matches none of them, no option
            // is marked selected.
            string[] tiers = { "Berry", "Bronze", "Silver", "Gold", "Platinum" };
            foreach (var tier in tiers)
            {
                _tierOption.Add(tier, tier, tier == lobby.PendingTier);
            }
            _tierOption.Change(v => { lobby.PendingTier = v; SyncVisibility(); });
            menu.Add(_tierOption);
            _subTierOption = new TextMenu.Option<string>(Indent(Dialog.Clean("RANKED_LOBBY_SUBTIER")));
            // The value stays "1"/"2"/"3"; the label comes from the dialog keys.
            string[] subTiers = { "1", "2", "3" };
            foreach (var s in subTiers)
            {
                // Builds dialog keys such as RANKED_LOBBY_SUBTIER_1. ToUpperInvariant leaves these
                // digits unchanged.
                _subTierOption.Add(Dialog.Clean("RANKED_LOBBY_SUBTIER_" + s.ToUpperInvariant()), s, s == lobby.PendingSubTier);
            }
            _subTierOption.Change(v => lobby.PendingSubTier = v);
            menu.Add(_subTierOption);
            _dashesOption = new TextMenu.Option<string>(Indent(Dialog.Clean("RANKED_LOBBY_DASHES")));
            _dashesOption.Add(Dialog.Clean("RANKED_LOBBY_DASHES_ZERO"), "Zero", lobby.PendingDashes == "Zero");
            _dashesOption.Add(Dialog.Clean("RANKED_LOBBY_DASHES_ONE"), "One", lobby.PendingDashes == "One");
            _dashesOption.Add(Dialog.Clean("RANKED_LOBBY_DASHES_TWO"), "Two", lobby.PendingDashes == "Two");
            _dashesOption.Change(v => lobby.PendingDashes = v);
            menu.Add(_dashesOption);
            _mapPoolButton = new TextMenu.Button(MapPoolLabel(lobby)) { AlwaysCenter = true };
            // Opens the pool picker over this menu with the current exclusions. The callback
            // replaces the pending list's contents in place, clears the last create error and
            // resyncs so the pool count label updates.
            _mapPoolButton.Pressed(() => MapPoolMenu.Open(
                menu,
                MapPoolMenuMode.Lobby,
                lobby.PendingExcludedMaps,
                excluded =>
                {
                    lobby.PendingExcludedMaps.Clear();
                    lobby.PendingExcludedMaps.AddRange(excluded);
                    _createError = null;
                    SyncVisibility();
                }));
            menu.Add(_mapPoolButton);

            _customSelectionLabel = new CenteredSubHeader(CustomSelectionSummary(lobby), topPadding: false);
            menu.Add(_customSelectionLabel);
            _browseButton = new TextMenu.Button(Indent(Dialog.Clean("RANKED_LOBBY_BROWSE_MAPS"))) { AlwaysCenter = true };
            _browseButton.Pressed(() =>
            {
                Audio.Play(SFX.ui_main_button_select);
                this.Overworld.Goto<OuiLobbyCustomMapBrowser>();
            });
            menu.Add(_browseButton);
            _viewSelectedButton = new TextMenu.Button(Indent(Dialog.Clean("RANKED_LOBBY_VIEW_SELECTED_MAPS"))) { AlwaysCenter = true };
            _viewSelectedButton.Pressed(() =>
            {
                Audio.Play(SFX.ui_main_button_select);
                this.Overworld.Goto<OuiLobbyViewSelectedMaps>();
            });
            menu.Add(_viewSelectedButton);

            _finishTypeOption = new TextMenu.Option<string>(Dialog.Clean("RANKED_LOBBY_FINISH_TYPE"));
            _finishTypeOption.Add(Dialog.Clean("RANKED_LOBBY_FINISH_TYPE_FIRST"), "first_finish", lobby.PendingFinishType == "first_finish");
            _finishTypeOption.Add(Dialog.Clean("RANKED_LOBBY_FINISH_TYPE_WAIT"), "wait_all", lobby.PendingFinishType == "wait_all");
            // Leaving wait_all drops the timeout to null. Switching to wait_all with no timeout
            // set defaults it to 30, so wait_all always has a value.
            _finishTypeOption.Change(v =>
            {
                lobby.PendingFinishType = v;
                if (v != "wait_all")
                {
                    lobby.PendingFinishTimeoutSeconds = null;
                }
                else if (!lobby.PendingFinishTimeoutSeconds.HasValue)
                {
                    lobby.PendingFinishTimeoutSeconds = TimeoutChoices[0];
                }
                SyncVisibility();
            });
            menu.Add(_finishTypeOption);

            _timeoutOption = new TextMenu.Option<int?>(Indent(Dialog.Clean("RANKED_LOBBY_FINISH_TIMEOUT")));
            // Each choice is labelled with its number of seconds, for example 30 becomes "30s".
            foreach (int? t in TimeoutChoices)
            {
                string label = t.HasValue ? $"{t}s" : Dialog.Clean("RANKED_NONE");
                _timeoutOption.Add(label, t, t == lobby.PendingFinishTimeoutSeconds);
            }
            _timeoutOption.Change(v => lobby.PendingFinishTimeoutSeconds = v);
            menu.Add(_timeoutOption);

            _replaysOption = new TextMenu.OnOff(Dialog.Clean("RANKED_LOBBY_REPLAYS"), lobby.PendingReplaysEnabled);
            _replaysOption.Change(v => lobby.PendingReplaysEnabled = v);
            menu.Add(_replaysOption);

            _raceTypeOption = new TextMenu.Option<string>(Dialog.Clean("RANKED_LOBBY_RACE_TYPE_LABEL"));
            _raceTypeOption.Add(Dialog.Clean("RANKED_LOBBY_RACE_TYPE_POINTS"), "points", lobby.PendingRaceType == "points");
            _raceTypeOption.Add(Dialog.Clean("RANKED_LOBBY_RACE_TYPE_H2H"), "head_to_head", lobby.PendingRaceType == "head_to_head");
            _raceTypeOption.Add(Dialog.Clean("RANKED_LOBBY_RACE_TYPE_SOLO"), "solo", lobby.PendingRaceType == "solo");
            _raceTypeOption.Change(v =>
            {
                lobby.PendingRaceType = v;
                SyncVisibility();
            });
            menu.Add(_raceTypeOption);

            // The slider runs from 1 to 64, so its Index is the value minus one. SyncVisibility
            // relies on this when it locks the count.
            _maxPlayersOption = new TextMenu.Slider(
                Dialog.Clean("RANKED_LOBBY_MAX_PLAYERS"),
                i => i.ToString(),
                1,
                64,
                lobby.PendingMaxPlayers);
            _maxPlayersOption.Change(v => lobby.PendingMaxPlayers = v);
            menu.Add(_maxPlayersOption);

            // If any picked custom map's owning mod isn't loaded in this
            // instance, show the create button as a 2s hold that offers to
            // restart with those mods. Otherwise it stays a normal
            // tap-to-create button.
            _restartMods.Clear();
            // Computed once per BuildMenu, so the button type stays fixed until the menu is
            // rebuilt. That happens on each Enter, including the return from the map browser.
            _restartMods.AddRange(MissingModsForPicks(lobby));
            if (_restartMods.Count > 0)
            {
                _createButton = new HoldButton(
                    Dialog.Clean("RANKED_CREATE_LOBBY"),
                    CreateRestartHoldSeconds,
                    OnRestartAndCreate,
                    Microsoft.Xna.Framework.Color.Gold);
            }
            else
            {
                var b = new TextMenu.Button(Dialog.Clean("RANKED_CREATE_LOBBY")) { AlwaysCenter = true };
                b.Pressed(OnCreate);
                _createButton = b;
            }
            menu.Add(_createButton);

            // Cancel and pause both go back to OuiRanked. That is not a config sub-screen, so
            // coming back here later resets the pending settings.
            menu.OnCancel = () =>
            {
                Audio.Play(SFX.ui_main_button_back);
                this.Overworld.Goto<OuiRanked>();
            };
            menu.OnPause = menu.OnCancel;

            return menu;
        }

        /// <summary>
        /// Four leading spaces mark a row as a sub-option of the row above it.
        /// </summary>
        static string Indent(string label) => "    " + label;

        string MapCodeLabel(LobbyFsm lobby)
        {
            return $"{Dialog.Clean("RANKED_LOBBY_MAP_CODE")}: {lobby.PendingMapCode}";
        }

        /// <summary>
        /// Shows the enabled and total map counts given the exclusions, for example "…: 42/50".
        /// </summary>
        static string MapPoolLabel(LobbyFsm lobby)
        {
            (int enabled, int total) = MapPools.CountEnabled(lobby.PendingExcludedMaps);
            return Indent($"{Dialog.Clean("RANKED_LOBBY_MAP_POOL")}: {enabled}/{total}");
        }

        /// <summary>
        /// Gives the picked count followed by the dialog text, for example "3 …", or the "no maps
        /// selected" text when the list is empty.
        /// </summary>
        internal static string CustomSelectionSummary(LobbyFsm lobby)
        {
            return lobby.PendingCustomMaps.Count > 0
                ? $"{lobby.PendingCustomMaps.Count} {Dialog.Clean("RANKED_LOBBY_BROWSE_SELECTED_COUNT")}"
                : Dialog.Clean("RANKED_NO_MAPS_SELECTED");
        }

        /// <summary>
        /// The visibility matrix. A ranked seeded source shows the seeded toggle and the map code.
        /// A ranked unseeded source shows the seeded toggle plus tier, sub-tier, dashes and pool. A
        /// custom source shows the summary and browse, plus view-selected once any map is picked.
        /// Timeout appears only for wait_all. Labels are refreshed on every call.
        /// </summary>
        void SyncVisibility()
        {
            // Nothing to refresh until the menu exists.
            if (_menu == null) return;

            var lobby = CelesteRankedModule.Lobby;
            bool ranked = lobby.PendingMapSource == "ranked_maps";
            bool custom = lobby.PendingMapSource == "custom";
            _seededOption.Visible = ranked;
            _mapCodeButton.Visible = ranked && lobby.PendingSeeded;
            _mapCodeButton.Label = MapCodeLabel(lobby);
            _tierOption.Visible = ranked && !lobby.PendingSeeded;
            _subTierOption.Visible = ranked && !lobby.PendingSeeded;
            _dashesOption.Visible = ranked && !lobby.PendingSeeded;
            _mapPoolButton.Visible = ranked && !lobby.PendingSeeded;
            _mapPoolButton.Label = MapPoolLabel(lobby);
            _customSelectionLabel.Visible = custom;
            _customSelectionLabel.Title = CustomSelectionSummary(lobby);
            _browseButton.Visible = custom;
            _viewSelectedButton.Visible = custom && lobby.PendingCustomMaps.Count > 0;
            _timeoutOption.Visible = lobby.PendingFinishType == "wait_all";

            // Head-to-head pins max players to 2 and solo to 1, greying the
            // slider out. Other race types leave the slider user-editable
            // with its last value.
            int? forced = lobby.PendingRaceType switch
            {
                "head_to_head" => 2,
                "solo" => 1,
                _ => null,
            };
            // While a race type forces the count, the slider can't be changed.
            _maxPlayersOption.Disabled = forced != null;
            if (forced != null)
            {
                // The forced count is written back to the lobby as well, so OnCreate sends it.
                // Index is the value minus one because the slider starts at 1, so solo gives 0 and
                // head-to-head gives 1.
                lobby.PendingMaxPlayers = forced.Value;
                _maxPlayersOption.Index = forced.Value - 1;
            }

            // Create is disabled while a request is pending, when settings are invalid, when there
            // is no connected client, or when the applicable map check blocks the current inputs.
            _createButton.Disabled = _creating || !lobby.PendingSettingsValid
                || CelesteRankedModule.Client == null || !CelesteRankedModule.Client.IsConnected
                || (SeededCodeEntered(lobby) && MapCodeCheck.BlocksCreate(lobby.PendingMapCode))
                || (UnseededRanked(lobby) && MapPoolCheck.BlocksCreate);
            var createText = Dialog.Clean(_creating ? "RANKED_LOBBY_CREATING" : "RANKED_CREATE_LOBBY");
            // The two button types each have their own Label, so the text is set according to the
            // type.
            switch (_createButton)
            {
                case HoldButton hb: hb.Label = createText; break;
                case TextMenu.Button b: b.Label = createText; break;
            }
            // The size is recomputed after visibility changes. A menu taller than the scroll
            // minimum is moved to its scroll target.
            _menu.RecalculateSize();
            if (_menu.Height > _menu.ScrollableMinSize)
            {
                // A menu taller than the screen snaps to its scroll target.
                _menu.Position.Y = _menu.ScrollTargetY;
            }
        }

        /// <summary>
        /// Unique owning-mod names for the picked custom maps not currently
        /// loaded in this instance. Empty when the source isn't "custom" or
        /// when every picked map already resolves. Drives the hold-to-restart
        /// create button.
        /// </summary>
        static List<string> MissingModsForPicks(LobbyFsm lobby)
        {
            // AreaData.Get returning non-null means the map is already loaded, so the map is
            // skipped. Maps whose owner can't be found are also left out, so they never turn
            // Create into a hold button.
            var missing = new List<string>();
            if (lobby.PendingMapSource != "custom") return missing;
            foreach (var pick in lobby.PendingCustomMaps)
            {
                if (AreaData.Get(pick.Sid) != null) continue;
                string owner = OuiLobbyCustomMapBrowser.OwningModFor(pick.Sid);
                if (owner != null && !missing.Contains(owner)) missing.Add(owner);
            }
            return missing;
        }

        /// <summary>
        /// Triggered when the hold completes. Invalid settings only play the error sound. Otherwise
        /// it packs the mods to keep and the picked maps (source, SIDs, sides as strings) into a
        /// relaunch draft. A true result from BeginRestartWithExtraMods ends the method; a false
        /// one plays an error sound, logs a warning and leaves the screen as it is.
        /// </summary>
        void OnRestartAndCreate()
        {
            var lobby = CelesteRankedModule.Lobby;
            if (!lobby.PendingSettingsValid)
            {
                Audio.Play(SFX.ui_main_button_invalid);
                return;
            }
            var draft = new CustomMapRelaunch
            {
                ExtraKeep = new List<string>(_restartMods),
                Lobby = new CustomMapRelaunch.LobbyDraft
                {
                    MapSource = lobby.PendingMapSource,
                    MapSids = lobby.PendingCustomMaps.ConvertAll(m => m.Sid),
                    MapSides = lobby.PendingCustomMaps.ConvertAll(m => m.Side.ToString()),
                },
            };
            Audio.Play(SFX.ui_main_button_select);
            if (RankedRestart.BeginRestartWithExtraMods(Scene, draft)) return;
            Audio.Play(SFX.ui_main_button_invalid);
            Logger.Log(LogLevel.Warn, "CelesteRanked", "[Lobby] Restart with extra mods failed, staying as is");
        }

        void OnCreate()
        {
            var lobby = CelesteRankedModule.Lobby;
            // Validity, connection and the pool check are tested again at press time, and any
            // failure only plays the error sound.
            if (!lobby.PendingSettingsValid || CelesteRankedModule.Client == null || !CelesteRankedModule.Client.IsConnected
                || (UnseededRanked(lobby) && MapPoolCheck.BlocksCreate))
            {
                Audio.Play(SFX.ui_main_button_invalid);
                return;
            }
            Audio.Play(SFX.ui_main_button_select);
            LobbyMapSettings mapSettings;
            if (lobby.PendingMapSource == "ranked_maps")
            {
                // Ranked settings send the map code only when seeded and the exclusions, copied to
                // an array, only when unseeded. The custom-only fields stay null.
                mapSettings = new LobbyMapSettings(
                    Seeded: lobby.PendingSeeded,
                    MapCode: lobby.PendingSeeded ? lobby.PendingMapCode : null,
                    Tier: lobby.PendingTier,
                    SubTier: lobby.PendingSubTier,
                    Dashes: lobby.PendingDashes,
                    Berries: lobby.PendingBerries,
                    ExcludedMaps: lobby.PendingSeeded ? null : lobby.PendingExcludedMaps.ToArray(),
                    Mode: null, Sid: null, Side: null, Maps: null, PointTally: null);
            }
            else
            {
                // The seven leading positional nulls are the ranked-only fields. Custom maps go as
                // a "set" with each pick's SID and side as a string.
                mapSettings = new LobbyMapSettings(null, null, null, null, null, null, null,
                    Mode: "set", Sid: null, Side: null,
                    Maps: lobby.PendingCustomMaps
                        .ConvertAll(m => new CustomMap(m.Sid, m.Side.ToString()))
                        .ToArray(),
                    PointTally: null);
            }
            CelesteRankedModule.Client.SendLobbyCreate(
                lobby.PendingMapSource,
                mapSettings,
                requiredMods: RequiredModsFor(lobby),
                finishType: lobby.PendingFinishType,
                finishTimeoutSeconds: lobby.PendingFinishTimeoutSeconds,
                replaysEnabled: lobby.PendingReplaysEnabled,
                maxPlayers: lobby.PendingMaxPlayers,
                raceType: lobby.PendingRaceType,
                visibility: lobby.PendingVisibility);
            // After sending, _creating keeps Create disabled with the creating label. Only
            // OnServerError or a later Enter clears it.
            _creating = true;
            _createError = null;
            SyncVisibility();
        }

        /// <summary>
        /// Every distinct owning mod (name + installed version) of the picked
        /// custom maps, deduped by name. Maps that resolve to no mod are
        /// omitted. Empty for non-custom map sources.
        /// </summary>
        static ModEntry[] RequiredModsFor(LobbyFsm lobby)
        {
            // Finds each picked map's mod through the scan, skipping maps with no mod name. Names
            // are deduped ignoring case, so the first spelling seen is kept. For example, two maps
            // from "Foo" yield one entry holding Foo's installed version.
            if (lobby.PendingMapSource != "custom") return Array.Empty<ModEntry>();
            var mods = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pick in lobby.PendingCustomMaps)
            {
                var scanned = ScanInstalledMods.Find(pick.Sid);
                string modName = scanned?.ModName;
                if (string.IsNullOrEmpty(modName) || mods.ContainsKey(modName)) continue;
                mods[modName] = InstalledVersionOf(modName);
            }
            var required = new List<ModEntry>(mods.Count);
            foreach (var kv in mods) required.Add(new ModEntry(kv.Key, kv.Value));
            return required.ToArray();
        }

        /// <summary>
        /// Falls back to "0.0.0" when the mod isn't found or has no version metadata.
        /// </summary>
        static string InstalledVersionOf(string modName)
        {
            var installed = InstalledMods.Find(modName);
            return installed?.Metadata?.VersionString ?? "0.0.0";
        }
    }
}
