/*
 * Provides the in-level menu for picking which replay ghosts are shown during playback and for
 * tuning each one. Open consumes any pending presses, subscribes to replay and server events once,
 * asks the server for the lobby roster when the active recording is a lobby replay, and then
 * builds the main page. Every page change replaces the single menu entity held in _menu and keeps
 * the cursor position. The main page lists local candidate files, loaded ghosts not among them,
 * and roster players whose POV can be fetched. A pending fetch stays in _fetching until
 * OnReplayReady or OnReplayUnavailable removes it, and each handler rebuilds the page if it is
 * open.
 */
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.CelesteRanked.Replay.Playback
{
    internal static class GhostPanel
    {
        /// <summary>
        /// Pixel width, measured with ActiveFont, that Truncate fits every row label into.
        /// </summary>
        private const float MaxNameWidth = 500f;

        /// <summary>
        /// Server results for the lobby map named by _rosterMatchId. Cleared when that id changes
        /// and replaced as a whole by each matching response.
        /// </summary>
        private static readonly List<LobbyMapResultEntry> _lobbyRoster = new();
        /// <summary>
        /// Player ids with a POV request in flight. FetchLobbyPov adds an id and the ready or
        /// unavailable handler removes it, so a duplicate request is suppressed and the row shows
        /// "loading..." meanwhile.
        /// </summary>
        private static readonly HashSet<string> _fetching = new();

        /// <summary>
        /// The one live menu entity; null means closed. NewMenu removes the old entity before
        /// adding its replacement.
        /// </summary>
        private static TextMenu _menu;
        private static Level _level;
        /// <summary>
        /// Frames left before CanClose turns true. Open sets 3 and Update decrements it, so the
        /// press that opened the panel cannot also close it.
        /// </summary>
        private static int _justOpened;
        /// <summary>
        /// Recording id that the roster and fetches belong to. Roster replies and replays for any
        /// other id are ignored.
        /// </summary>
        private static string _rosterMatchId;
        /// <summary>
        /// Open can run many times during one playback, but the handlers must be subscribed only
        /// once; they stay attached until OnPlaybackStopped.
        /// </summary>
        private static bool _hooked;

        public static bool IsOpen => _menu != null;

        /// <summary>
        /// True once the panel is visible and its close-input grace period
        /// has elapsed -- the guard the pause hook uses before treating
        /// ESC/Start as "close the panel".
        /// </summary>
        public static bool CanClose => _menu != null && _justOpened == 0;

        public static void Open(Level level)
        {
            _level = level;
            _justOpened = 3;
            // Swallows this frame's ESC, cancel and confirm presses so the newly built menu
            // doesn't act on the same input.
            Input.ESC.ConsumePress();
            Input.MenuCancel.ConsumePress();
            Input.MenuConfirm.ConsumePress();

            // Subscribing before the request goes out means the roster handler is already attached
            // when the reply arrives.
            HookReplayEvents();
            RequestLobbyRoster();
            BuildMain();
        }

        private static void HookReplayEvents()
        {
            if (_hooked)
                return;
            _hooked = true;
            ReplayManager.OnReplayReady += OnReplayReady;
            ReplayManager.OnReplayUnavailable += OnReplayUnavailable;
            // The roster handler is attached only to the client that exists at hook time; with no
            // client, no roster replies are received.
            if (CelesteRankedModule.Client != null)
                CelesteRankedModule.Client.OnLobbyMapResultsData += OnLobbyMapResults;
        }

        private static void UnhookReplayEvents()
        {
            if (!_hooked)
                return;
            _hooked = false;
            ReplayManager.OnReplayReady -= OnReplayReady;
            ReplayManager.OnReplayUnavailable -= OnReplayUnavailable;
            if (CelesteRankedModule.Client != null)
                CelesteRankedModule.Client.OnLobbyMapResultsData -= OnLobbyMapResults;
        }

        /// <summary>
        /// Called when playback stops: drops the replay event hooks and
        /// forgets any pending POV fetches.
        /// </summary>
        public static void OnPlaybackStopped()
        {
            UnhookReplayEvents();
            // With _fetching emptied, a replay that still arrives afterwards fails the Remove
            // check in OnReplayReady and is not loaded.
            _fetching.Clear();
        }

        private static void OnReplayUnavailable(string matchId, string playerId)
        {
            // Reacts only to a fetch this panel started for the current id. Removing the player
            // lets its roster row turn back from "loading..." into a toggle on the rebuild.
            if (matchId == _rosterMatchId && _fetching.Remove(playerId))
            {
                if (_menu != null)
                    BuildMain();
            }
        }

        /// <summary>
        /// Ranked lobby replays are keyed "lobbyId:mapIndex:userId"; the POV
        /// panel needs the roster of players who recorded that map, which
        /// only the server has. Fetched once per replay context.
        /// </summary>
        private static void RequestLobbyRoster()
        {
            string id = ReplayPlayer.CurrentFile?.RecordingId;
            // Only ids that parse as lobby replays get a roster. Any other recording leaves the
            // roster untouched, so no roster rows appear.
            if (id == null || !ReplayFetcher.TryParseLobbyReplayId(id, out string lobbyId, out int mapIndex))
                return;
            // Reopening on the same replay sends nothing once a roster exists. An empty roster,
            // for example when no reply has come yet, is requested again.
            if (_rosterMatchId == id && _lobbyRoster.Count > 0)
                return;
            _rosterMatchId = id;
            // A new context discards the old roster and any pending fetches, so results for the
            // previous replay can't leak in.
            _lobbyRoster.Clear();
            _fetching.Clear();
            CelesteRankedModule.Client?.SendLobbyMapResultsRequest(lobbyId, mapIndex);
        }

        private static void OnLobbyMapResults(S2C_LobbyMapResultsDataPayload p)
        {
            // Re-parses the stored id to check that the payload is for the same lobby and map
            // index; a late reply for an earlier replay is dropped.
            if (_rosterMatchId == null
                || !ReplayFetcher.TryParseLobbyReplayId(_rosterMatchId, out string lobbyId, out int mapIndex)
                || p.LobbyId != lobbyId || p.MapIndex != mapIndex)
                return;
            _lobbyRoster.Clear();
            _lobbyRoster.AddRange(p.Results);
            if (_menu != null)
                BuildMain();
        }

        /// <summary>
        /// A player's POV, fetched from the server -- load it as a ghost with
        /// the next palette colour and make it visible straight away.
        /// </summary>
        private static void OnReplayReady(string matchId, string playerId, ReplayFile file)
        {
            // Remove runs before the id check, so the player leaves _fetching even when the match
            // id differs. Only replays for the current id get loaded.
            if (!_fetching.Remove(playerId) || matchId != _rosterMatchId)
                return;
            // Falls back to the raw player id as the label when the roster has no entry for it.
            string username = _lobbyRoster.Find(r => r.PlayerId == playerId)?.Username ?? playerId;
            // Stored under the "lobby-pov:" path, which AddLobbyRosterRows checks to hide the
            // roster row once the ghost is loaded; the index is then looked up by that same path.
            ReplayPlayer.LoadGhost(file, RemotePath(playerId), username, ReplayPlayer.NextGhostTint());
            int idx = ReplayPlayer.IndexOfGhost(RemotePath(playerId));
            if (idx >= 0)
                ReplayPlayer.SetGhostVisible(idx, true);
            if (_menu != null)
                BuildMain();
        }

        public static void Close()
        {
            // Close also resumes playback. ForceClose only tears the menu down and leaves the
            // hooks and roster in place, so reopening on the same replay reuses them.
            ForceClose();
            ReplayPlayer.ResumeFromMenu();
        }

        public static void ForceClose()
        {
            _menu?.RemoveSelf();
            _menu = null;
            _level = null;
            ReplayPlayer.MarkModalClosed();
        }

        public static void Update()
        {
            // Only counts down the grace frames read by CanClose; it must be called each frame
            // while the panel is open.
            if (_justOpened > 0)
                _justOpened--;
        }

        private static TextMenu NewMenu(out int? previousSelection)
        {
            // Capture the outgoing page's cursor position BEFORE RemoveSelf(),
            // so a rebuild keeps the cursor where the player left it instead
            // of jumping back to the first item.
            previousSelection = _menu != null && _menu.Selection >= 0 ? _menu.Selection : (int?)null;
            _menu?.RemoveSelf();
            // Tags.HUD draws the menu in screen space and Tags.PauseUpdate keeps it updating while
            // the level is paused; it is placed at the screen centre.
            _menu = new DarkTextMenu
            {
                Tag = Tags.HUD | Tags.PauseUpdate,
                Position = new Vector2(Engine.Width / 2f, Engine.Height / 2f),
            };
            _level.Add(_menu);
            return _menu;
        }

        private static void RestoreSelection(TextMenu menu, int? previousSelection)
        {
            if (!previousSelection.HasValue)
                return;
            // The saved index also carries over between different pages, so it is clamped into the
            // new page's range; for example, 7 on a page whose last selectable item is 5 becomes
            // 5.
            menu.Selection = Math.Clamp(previousSelection.Value, menu.FirstPossibleSelection, menu.LastPossibleSelection);
        }

        private static void BuildMain()
        {
            var file = ReplayPlayer.CurrentFile;

            var menu = NewMenu(out var previousSelection);
            menu.Add(new TextMenu.Header("Ghosts"));

            // Preselects the current global mode. Changing it writes ReplayPlayer.GlobalGhostMode
            // directly without a rebuild.
            bool timeAligned = ReplayPlayer.GlobalGhostMode == ReplayPlayer.GhostAlignMode.TimeAligned;
            var compareOpt = new TextMenu.Option<ReplayPlayer.GhostAlignMode>("Comparison");
            compareOpt.Add("Room relative", ReplayPlayer.GhostAlignMode.RoomRelative, !timeAligned);
            compareOpt.Add("Time aligned", ReplayPlayer.GhostAlignMode.TimeAligned, timeAligned);
            compareOpt.Change(m => ReplayPlayer.GlobalGhostMode = m);
            menu.Add(compareOpt);

            menu.Add(new TextMenu.SubHeader("Active Replay"));

            if (file != null)
            {
                var btn = new TextMenu.Button(Truncate(ReplayPlayer.ActiveLabel, MaxNameWidth));
                btn.Pressed(BuildActiveDetail);
                menu.Add(btn);
            }
            else
            {
                menu.Add(new TextMenu.SubHeader("No active replay", italic: false));
            }

            if (file != null)
            {
                // Live listing: scan for candidates on every build so the list
                // reflects the replay folder as it is now.
                var all = GhostCatalog.Scan(file, ReplayPlayer.ActivePath);
                var valid = all.Where(c => c.IsValid).ToList();
                var invalid = all.Where(c => !c.IsValid).ToList();

                // Loaded ghosts that aren't among the local candidates above,
                // e.g. POVs fetched from the server.
                var fetchedGhosts = ReplayPlayer.Ghosts
                    .Select((g, i) => (Info: g, Index: i))
                    .Where(x => !valid.Any(c => string.Equals(c.Path, x.Info.Path, StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                menu.Add(new TextMenu.SubHeader("Ghosts"));
                // The placeholder appears only when both lists are empty; roster rows may still
                // follow it.
                if (valid.Count == 0 && fetchedGhosts.Count == 0)
                    menu.Add(new TextMenu.SubHeader("(no other replays found for this map)", italic: false));

                foreach (var candidate in valid)
                {
                    // Capture for the lambda so each row enables/opens its own
                    // candidate, not whatever the loop variable has moved to.
                    var captured = candidate;
                    // -1 until the candidate is loaded, in which case its row starts as Hidden.
                    int loadedIndex = ReplayPlayer.IndexOfGhost(captured.Path);
                    bool visible = loadedIndex >= 0 && ReplayPlayer.Ghosts[loadedIndex].Visible;

                    var row = new GhostRow(Truncate(captured.DisplayName, MaxNameWidth), visible);
                    row.Change(v =>
                    {
                        // Load on demand: the first toggle loads the ghost,
                        // which then stays loaded even if switched off again.
                        int idx = MakeSureLoaded(captured);
                        if (idx >= 0)
                            ReplayPlayer.SetGhostVisible(idx, v);
                        // Rebuilds so the row states and the roster filtering reflect the newly
                        // loaded or toggled ghost.
                        BuildMain();
                    });
                    row.OnOpenDetail = () =>
                    {
                        int idx = MakeSureLoaded(captured);
                        if (idx >= 0)
                            BuildDetail(idx);
                    };
                    menu.Add(row);
                }

                foreach (var (info, ghostIndex) in fetchedGhosts)
                {
                    // The ghost index is captured per row and assumed to stay valid until the next
                    // rebuild.
                    int captured = ghostIndex;
                    var row = new GhostRow(Truncate(info.Label, MaxNameWidth), info.Visible);
                    row.Change(v =>
                    {
                        ReplayPlayer.SetGhostVisible(captured, v);
                        BuildMain();
                    });
                    row.OnOpenDetail = () => BuildDetail(captured);
                    menu.Add(row);
                }

                // The valid candidates are passed so that roster players already present as local
                // files are skipped by name.
                AddLobbyRosterRows(menu, valid);

                if (invalid.Count > 0)
                {
                    menu.Add(new TextMenu.SubHeader("Invalid"));
                    foreach (var candidate in invalid)
                    {
                        // Faded, non-interactive.
                        var item = new TextMenu.Option<string>(Truncate(candidate.DisplayName, MaxNameWidth));
                        item.Add("Invalid", "invalid", italic: true);
                        // A single disabled choice, so the row can't be changed and just shows the
                        // word "Invalid".
                        item.Disabled = true;
                        menu.Add(item);
                    }
                }
            }

            menu.Add(new TextMenu.Button("Close").Pressed(Close));
            // ESC and cancel both go through Close, which also resumes playback.
            menu.OnCancel = menu.OnESC = Close;
            RestoreSelection(menu, previousSelection);
            Audio.Play(SFX.ui_main_button_select);
        }

        /// <summary>
        /// POVs from anyone else who recorded this map this round and aren't
        /// already shown as a local candidate or loaded ghost. Toggling or
        /// confirming a row fetches the POV from the server under the
        /// "lobby-pov:&lt;userId&gt;" path.
        /// </summary>
        private static void AddLobbyRosterRows(TextMenu menu, List<GhostCandidate> localCandidates)
        {
            if (_lobbyRoster.Count == 0)
                return;
            string myId = ReplayPlayer.CurrentFile?.PlayerId;
            foreach (var entry in _lobbyRoster)
            {
                // Skips entries whose HasReplay is false or null, the viewer's own entry, a POV
                // already loaded under its remote path, and any username matching a local
                // candidate or loaded ghost label, ignoring case.
                if (entry.HasReplay != true
                    || entry.PlayerId == myId
                    || ReplayPlayer.IndexOfGhost(RemotePath(entry.PlayerId)) >= 0
                    || localCandidates.Any(c => string.Equals(c.DisplayName, entry.Username, StringComparison.OrdinalIgnoreCase))
                    || ReplayPlayer.Ghosts.Any(g => string.Equals(g.Label, entry.Username, StringComparison.OrdinalIgnoreCase)))
                    continue;

                string playerId = entry.PlayerId;
                string username = entry.Username;

                if (_fetching.Contains(playerId))
                {
                    var loading = new TextMenu.Option<string>(Truncate(username, MaxNameWidth));
                    loading.Add("loading...", "loading", italic: true);
                    loading.Disabled = true;
                    menu.Add(loading);
                    continue;
                }

                // Confirming/toggling fetches once and auto-loads as a
                // visible ghost on arrival (OnReplayReady).
                var row = new GhostRow(Truncate(username, MaxNameWidth), false);
                row.Change(v =>
                {
                    // Switching to Hidden only rebuilds; switching to Visible starts the fetch,
                    // and the rebuild then shows the row as "loading...".
                    if (v)
                        FetchLobbyPov(playerId, username);
                    BuildMain();
                });
                row.OnOpenDetail = () =>
                {
                    FetchLobbyPov(playerId, username);
                    BuildMain();
                };
                menu.Add(row);
            }
        }

        private static void FetchLobbyPov(string playerId, string username)
        {
            // Does nothing when there is no roster context, or when HashSet.Add returns false
            // because this player is already being fetched.
            if (_rosterMatchId == null || !_fetching.Add(playerId))
                return;
            Logger.Log(LogLevel.Info, "CelesteRanked", $"[GhostPanel] Fetching pov for {username}");
            // Passes the roster id as the match id, which is the value OnReplayReady and
            // OnReplayUnavailable compare against.
            ReplayManager.RequestReplay(_rosterMatchId, playerId, false, username, null, null, false);
        }

        /// <summary>
        /// For example, player id "abc" gives "lobby-pov:abc".
        /// </summary>
        private static string RemotePath(string playerId) => "lobby-pov:" + playerId;

        /// <summary>
        /// Index in ReplayPlayer.Ghosts for a candidate's file, loading it
        /// on demand the first time. -1 if it can't be loaded, so the
        /// caller just skips the enable/detail navigation in that case.
        /// </summary>
        private static int MakeSureLoaded(GhostCandidate candidate)
        {
            // A ghost that is already loaded returns its index without touching the disk.
            int existing = ReplayPlayer.IndexOfGhost(candidate.Path);
            if (existing >= 0)
                return existing;
            try
            {
                // Any read, deserialize or load exception is logged and turned into -1.
                byte[] bytes = System.IO.File.ReadAllBytes(candidate.Path);
                var file = ReplaySerializer.Deserialize(bytes);
                ReplayPlayer.LoadGhost(file, candidate.Path, candidate.DisplayName, ReplayPlayer.NextGhostTint());
                return ReplayPlayer.IndexOfGhost(candidate.Path);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[GhostPanel] Failed to load {candidate.Path}: {ex.Message}");
                return -1;
            }
        }

        private static string Truncate(string text, float maxWidth)
        {
            if (ActiveFont.Measure(text).X <= maxWidth)
                return text;
            // Drops one character at a time until the text plus "..." fits. If even a single
            // character doesn't fit, the result is just "...".
            while (text.Length > 0 && ActiveFont.Measure(text + "...").X > maxWidth)
                text = text[..^1];
            return text + "...";
        }

        private static void BuildActiveDetail()
        {
            // Without an active replay there is nothing to edit, so it falls back to the main
            // page.
            if (ReplayPlayer.CurrentFile == null)
            {
                BuildMain();
                return;
            }

            var menu = NewMenu(out var previousSelection);
            menu.Add(new TextMenu.Header(ReplayPlayer.ActiveLabel));

            AddOffsetSlider(menu, ReplayPlayer.ActiveOffsetFrames, ReplayPlayer.SetActiveOffsetFrames);

            menu.Add(new TextMenu.Button("Back").Pressed(BuildMain));
            menu.OnCancel = menu.OnESC = BuildMain;
            RestoreSelection(menu, previousSelection);
            Audio.Play(SFX.ui_main_button_select);
        }

        private static void BuildDetail(int index)
        {
            var ghosts = ReplayPlayer.Ghosts;
            // The index can be out of date once the ghost list changes, so an out-of-range value
            // returns to the main page.
            if (index < 0 || index >= ghosts.Count)
            {
                BuildMain();
                return;
            }
            var info = ghosts[index];

            var menu = NewMenu(out var previousSelection);
            menu.Add(new TextMenu.Header(info.Label));

            menu.Add(new TextMenu.Button("Set Active (watch from here)").Pressed(() =>
            {
                // Makes this ghost the watched POV and then returns to the main page.
                ReplayPlayer.SwitchPovTo(_level, index);
                BuildMain();
            }));

            AddOffsetSlider(menu, info.OffsetFrames, frames => ReplayPlayer.SetGhostOffsetFrames(index, frames));

            var lookOpt = new TextMenu.Option<GhostLook>("Look");
            lookOpt.Add("Playback", GhostLook.Playback, info.Look == GhostLook.Playback);
            lookOpt.Add("Real", GhostLook.Real, info.Look == GhostLook.Real);
            lookOpt.Change(l =>
            {
                ReplayPlayer.SetGhostLook(index, l);
                // Rebuilds the detail page because the colour option is shown only for the
                // Playback look.
                BuildDetail(index);
            });
            menu.Add(lookOpt);

            if (info.Look == GhostLook.Playback)
                AddTintOption(menu, info.Tint, tint => ReplayPlayer.SetGhostTint(index, tint));

            // Opacity is a percentage in 5% steps. Slider values 1..20 map to 5..100%, and integer
            // division drops any remainder, so 47 starts the slider at 9, shown as 45%.
            menu.Add(new TextMenu.Slider("Opacity",
                    i => $"{i * 5}%", min: 1, max: 20, info.Opacity / 5)
                .Change(v => ReplayPlayer.SetGhostOpacity(index, v * 5)));

            menu.Add(new TextMenu.OnOff("Label", info.ShowLabel)
                .Change(v => ReplayPlayer.SetGhostShowLabel(index, v)));

            menu.Add(new TextMenu.Button("Back").Pressed(BuildMain));
            menu.OnCancel = menu.OnESC = BuildMain;
            RestoreSelection(menu, previousSelection);
            Audio.Play(SFX.ui_main_button_select);
        }

        private static void AddTintOption(TextMenu menu, Color current, Action<Color> setTint)
        {
            var opt = new TextMenu.Option<Color>("Colour");
            foreach (var (name, tint) in ReplayPlayer.TintPalette)
                opt.Add(name, tint, tint == current);
            opt.Change(c => setTint(c));
            menu.Add(opt);
        }

        private static void AddOffsetSlider(TextMenu menu, int currentFrames, Action<int> setFrames)
        {
            // Whole seconds, integer steps only, capped at +/-10s; the chosen
            // value is handed back as frames (60 per second).
            int currentSeconds = Math.Clamp(currentFrames / 60, -10, 10);
            var slider = new TextMenu.Slider("Offset",
                    v => $"{v:+0;-0;0}s", min: -10, max: 10, currentSeconds)
                .Change(v => setFrames(v * 60));
            menu.Add(slider);
        }

        /// <summary>
        /// Panel row whose value toggles a ghost between Hidden and Visible;
        /// confirming it opens the ghost's detail page instead.
        /// </summary>
        private sealed class GhostRow : TextMenu.Option<bool>
        {
            /// <summary>
            /// Set by the main page for each row; when it is null, confirming does nothing.
            /// </summary>
            public Action OnOpenDetail;

            public GhostRow(string label, bool visible) : base(label)
            {
                Add("Hidden", false, !visible);
                Add("Visible", true, visible);
            }

            /// <summary>
            /// Confirm is used to open the detail page in place of the base option's confirm
            /// handling. The value still changes through left and right input.
            /// </summary>
            public override void ConfirmPressed()
            {
                OnOpenDetail?.Invoke();
            }
        }
    }
}
