/*
 * Drives one journal page that shows a player's profile, either your own (with a SAVED REPLAYS
 * tab) or one found by a debounced username search, along with a match-detail overlay, a lobby
 * overlay and pop-up views for the avatar, an achievement, the map pool and a blocked-replay
 * notice. Each frame, Update lets any open pop-up take input first, then runs the search debounce
 * and mouse handling, then dispatches on the current zone (List, Search, Tabs or PageTurn) to move
 * selection and open things. Network responses arrive through the On* methods, which drop anything
 * that doesn't match the expected profile key, requested match id or current player id before
 * touching state. Render draws the left column from the same state, in the same overlay priority
 * Update uses, and registers the cursor hit areas that HandleCursor reads back on the next frame.
 * Requests flow out through CelesteRankedModule.Client; leaving the page for another screen goes
 * through the constructor's callbacks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.Replay;
using Celeste.Mod.CelesteRanked.Replay.Playback;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Celeste;
using Monocle;
using static Celeste.Mod.CelesteRanked.UI.OuiRankedJournal;

namespace Celeste.Mod.CelesteRanked.UI
{
    /// <summary>
    /// The page holds no reference to the journal that owns it: everything it needs from outside
    /// (opening another profile, the pager, the page shell drawing and navigation to the report and
    /// edit screens) comes in as delegates, so the same class serves both the MY PROFILE and SEARCH
    /// PROFILE pages.
    /// </summary>
    public sealed class SearchProfilePage
    {
        // =================================================================
        //  Shared search / profile / match-detail flow
        //
        //  A zone state machine over the right column (the fixed search box, unless this is Mine,
        //  plus the vertical tab list) and the left column (the data for the tab).

        enum SpTab
        {
            General,
            Matches,
            SavedReplays,
            Stats,
            Achievements
        }

        /// <summary>
        /// The zone decides which handler in Update gets the frame's input. List also covers
        /// whatever overlay sits over the left column (match detail, lobby detail), Search is the
        /// text box and holds text capture open, Tabs is the tab column, and PageTurn hands
        /// left/right to the pager through TryEdgeTurn.
        /// </summary>
        public enum SpZone
        {
            List,
            Search,
            Tabs,
            PageTurn
        }

        // The tab column's labels and the tabs they open, for a searched profile and for your own.
        static readonly string[] SpTabNamesSearch = { "GENERAL", "MATCHES", "STATS", "ACHIEVEMENTS" };
        /// <summary>
        /// The names array and order array line up index for index. _spTabFocusIndex and the
        /// cursor's SpTab click index both index into these, so reordering one array without the
        /// other would make a label open a different tab.
        /// </summary>
        static readonly SpTab[] SpTabOrderSearch =
            { SpTab.General, SpTab.Matches, SpTab.Stats, SpTab.Achievements };

        /// <summary>
        /// The MY PROFILE tab set is one longer than the search set, which is why code that walks
        /// the tab column always asks CurrentSpTabNames for its length instead of assuming a count.
        /// </summary>
        static readonly string[] SpTabNamesMine = { "GENERAL", "MATCHES", "SAVED REPLAYS", "STATS", "ACHIEVEMENTS" };
        static readonly SpTab[] SpTabOrderMine =
            { SpTab.General, SpTab.Matches, SpTab.SavedReplays, SpTab.Stats, SpTab.Achievements };

        // What the tab column currently offers: SAVED REPLAYS appears on your own profile only.
        string[] CurrentSpTabNames => _isMine ? SpTabNamesMine : SpTabNamesSearch;
        SpTab[] CurrentSpTabOrder => _isMine ? SpTabOrderMine : SpTabOrderSearch;

        // SAVED REPLAYS is two levels deep: the folder list, then the folder's own list (with a
        // BACK row above it). Null means we're at the folder list.
        string _savedFolder;

        // Are we on the folder's BACK row rather than one of its rows? Only on a local tab: submit
        // or down leaves it, and up gets back here from the first row.
        bool _savedBackFocused;

        /// <summary>
        /// These strings double as the folder keys passed to LocalReplayIndex.Get and Count, and
        /// FooterHint matches "My Replays" literally, so renaming a folder here changes which
        /// footer text it gets.
        /// </summary>
        static readonly string[] SavedFolders = { "My Replays", "Other Replays" };
        static readonly string[] SavedFolderBlurbs =
        {
            "Matches and lobbies you played in",
            "Replays you downloaded from other players",
        };

        /// <summary>
        /// True only inside a folder, which is the only place the BACK row is drawn and the only
        /// place up from the first row can focus it.
        /// </summary>
        bool SavedBackAvailable => _savedFolder != null;

        /// <summary>
        /// Returns true only when there was a folder to leave. Update relies on that: it consumes
        /// the cancel press only when this returns true, so at the folder list cancel falls through
        /// and leaves the page as usual.
        /// </summary>
        bool SavedBack()
        {
            if (_savedFolder != null)
            {
                CloseSavedFolder();
                return true;
            }
            return false;
        }

        // Achievement grid cells.
        const float AchievementCellW = 210f;
        const float AchievementCellH = 150f;
        const float AchievementIconScale = 4f;
        /// <summary>
        /// A name starts at AchievementNameScale and shrinks as far as AchievementNameMinScale to
        /// fit its cell; see RenderSpAchievements for the arithmetic.
        /// </summary>
        const float AchievementNameScale = 0.34f;
        const float AchievementNameMinScale = 0.24f;
        const float RowNameScale = 0.42f;
        const float RowTimeScale = 0.40f;
        const float RowDateScale = 0.36f;

        /// <summary>
        /// Fixed for the page's lifetime. It picks the tab set, hides the search box, decides where
        /// MenuRight and up-from-the-first-tab go, and lets OnProfileData redirect a search that
        /// lands on your own profile.
        /// </summary>
        private readonly bool _isMine;
        private readonly Action<string, string> _openProfile;
        private readonly JournalBase.Paging _paging;
        private readonly Action<float, string> _renderPageShell;
        private readonly Action _gotoReportPlayer;
        private readonly Action _gotoUsernamePickerEdit;
        /// <summary>
        /// Field initializers run before this body, so _blocked already exists when it is passed to
        /// the lobby overlay. The overlay therefore shows its blocked-replay notices in the same
        /// view this page renders and updates. Its profile callback passes a null username, and its
        /// exit callback re-enters the right column just as MenuRight from the list would.
        /// </summary>
        internal SearchProfilePage(bool isMine, Action<string, string> openProfile,
            JournalBase.Paging paging, Action<float, string> renderPageShell,
            Action gotoReportPlayer, Action gotoUsernamePickerEdit)
        {
            _isMine = isMine;
            _openProfile = openProfile;
            _paging = paging;
            _renderPageShell = renderPageShell;
            _gotoReportPlayer = gotoReportPlayer;
            _gotoUsernamePickerEdit = gotoUsernamePickerEdit;
            LobbyOverlay = new LobbyDetailOverlay(
                playerId => _openProfile(playerId, null),
                EnterSpRightColumn,
                _blocked);
        }

        /// <summary>
        /// False both when there is no client and when it hasn't authenticated. OpenProfile and
        /// friends use this to decide whether to show "Loading..." or "Not connected to the
        /// server.".
        /// </summary>
        private static bool ClientConnected => CelesteRankedModule.Client?.IsAuthenticated ?? false;

        /// <summary>
        /// True while a WATCH is still waiting on any side's replay or a download-only request is
        /// running. UpdateSpDetailNav checks it so neither action can be started twice at once.
        /// </summary>
        private bool _spDetailDownloading => _spPendingReplayDownloads.Count > 0 || _download.InProgress;

        /// <summary>
        /// False until a profile has loaded and whenever no match player id is known. It chooses
        /// between the Edit (E) and Report (R) shortcut and action text on the GENERAL tab.
        /// </summary>
        private bool SpViewingOwnProfile =>
            _spProfile != null && _spProfile.PlayerId == CelesteRankedModule.Match?.PlayerId;

        // Whose match detail this is: the profile on screen, or you on your own page before it loads.
        private string DetailOwnerId =>
            _spProfile?.PlayerId ?? (_isMine ? CelesteRankedModule.Match?.PlayerId : null);

        /// <summary>
        /// The report screen's target is set through static request fields before the navigation
        /// callback runs, so both fields are in place by the time the screen switch happens.
        /// Without a loaded profile there is no target and nothing happens.
        /// </summary>
        private void OpenReportPlayer()
        {
            if (_spProfile == null)
                return;
            OuiReportPlayer.RequestedTargetPlayerId = _spProfile.PlayerId;
            OuiReportPlayer.RequestedTargetUsername = _spProfile.Username;
            _gotoReportPlayer();
        }
        /// <summary>
        /// Copies the current profile's pronouns, avatar, country and username-change cooldown into
        /// the picker's static request fields, then switches to it in edit mode. Called from the E
        /// shortcut and from a click on the edit action.
        /// </summary>
        private void OpenProfileEdit()
        {
            if (_spProfile == null)
                return;
            OuiUsernamePicker.RequestedMode = OuiUsernamePicker.Mode.Edit;
            OuiUsernamePicker.RequestedCurrentPronouns = _spProfile.Pronouns;
            OuiUsernamePicker.RequestedNextUsernameChangeAllowedAt = _spProfile.NextUsernameChangeAllowedAt;
            OuiUsernamePicker.RequestedAvatar = _spProfile.Avatar;
            OuiUsernamePicker.RequestedAvatarStatus = _spProfile.AvatarStatus;
            OuiUsernamePicker.RequestedCountry = _spProfile.Country;
            _gotoUsernamePickerEdit();
        }
        /// <summary>
        /// Hands the already-loaded portrait to the avatar view, so opening it needs no new load.
        /// While the view is open, its Update and Render take over the page.
        /// </summary>
        private void OpenAvatar()
        {
            if (_spProfile == null)
                return;
            Audio.Play("event:/ui/main/button_select");
            _avatarView.Open(_portrait, AvatarCredit.From(_spProfile.Avatar));
        }

        /// <summary>
        /// Also drops the keyboard focus on the portrait, so after a tab switch or profile change
        /// the GENERAL tab opens with a row focused instead of the avatar.
        /// </summary>
        private void CloseAvatar()
        {
            _avatarView.Close();
            _avatarFocused = false;
        }

        /// <summary>
        /// Bounds-checked so a stale cursor index from before a refresh cannot throw. The best time
        /// is looked up under the achievement's timed base id rather than its own id, and TimeMs
        /// comes through as null when no best row matches. The trip count is passed too, so the
        /// view can show repeated achievements.
        /// </summary>
        private void OpenAchievement(int index)
        {
            string[] achievements = _spProfile?.Achievements;
            if (achievements == null || index < 0 || index >= achievements.Length)
                return;
            _spAchievementsSelected = index;
            Audio.Play("event:/ui/main/button_select");
            string bestId = Achievements.TimedBaseId(achievements[index]);
            AchievementBest timeRow = Array.Find(_spProfile.AchievementBests,
                b => b.Achievement == bestId);
            _achievementView.Open(achievements[index], timeRow?.TimeMs, AchievementCount(achievements[index]));
        }

        /// <summary>How many times an achievement has tripped, from the payload's count rows; anything
        /// missing counts as once.</summary>
        private int AchievementCount(string id) =>
            Array.Find(_spProfile?.AchievementCounts ?? Array.Empty<AchievementCount>(),
                c => c.Achievement == id)?.Count ?? 1;

        /// <summary>
        /// Uses the profile's stored map-pool exclusions directly; no request is sent.
        /// </summary>
        private void OpenMapPool()
        {
            if (_spProfile == null)
                return;
            _mapPoolView.Open(_spProfile.Username, _spProfile.MapPoolExclusions, true);
        }

        /// <summary>
        /// Putting the selection back to the first cell here means every tab switch and profile
        /// change that calls this starts the achievement grid at the top.
        /// </summary>
        private void CloseAchievement()
        {
            _achievementView.Close();
            _spAchievementsSelected = 0;
        }

        /// <summary>
        /// Public so the owning journal can move focus, for example into the pager, from outside
        /// this class.
        /// </summary>
        public SpZone Zone
        {
            get => _spZone;
            set => _spZone = value;
        }

        private SpZone _spZone = SpZone.List;
        private SpTab _spTab = SpTab.General;
        /// <summary>
        /// The tab the keyboard cursor is on in the tab column. This is separate from _spTab, the
        /// tab whose content is showing; confirm copies one into the other.
        /// </summary>
        private int _spTabFocusIndex;

        // Profile data for the current view: own or a searched player.
        // Matches fill incrementally over several responses, paged as the cursor nears the end.
        private S2C_ProfileDataPayload _spProfile;
        /// <summary>
        /// Set only when a request is actually in flight with a connected client. Render uses it to
        /// choose between "Loading..." and the search prompt.
        /// </summary>
        private bool _spProfileLoading;
        private readonly List<ProfileMatchSummary> _spMatches = new();
        private int _spMatchesSelected = 0;
        /// <summary>
        /// Page counters start at 0 loaded of 1 total, so the first RequestSpMatchesPage(1) passes
        /// the "more to load" check before any response has arrived. The loading flags stop the
        /// same page being requested twice while one is outstanding.
        /// </summary>
        private int _spMatchesLoadedPage;
        private int _spMatchesTotalPages = 1;
        private bool _spMatchesLoading;
        private readonly List<PlayerLobbySummary> _spLobbies = new();
        private int _spLobbiesLoadedPage;
        private int _spLobbiesTotalPages = 1;
        private bool _spLobbiesLoading;
        /// <summary>
        /// Public so the journal can route replay and lobby traffic to it. This page also forwards
        /// OnReplayReady and OnReplayUnavailable to it before handling them itself.
        /// </summary>
        public readonly LobbyDetailOverlay LobbyOverlay;
        /// <summary>
        /// Takes priority over every other view in both Update and Render, so a watch failure or an
        /// incompatible saved replay is always shown on top.
        /// </summary>
        private readonly ReplayBlockedView _blocked = new();


        // Clicking the picture opens it bigger, on top of the profile.
        private readonly AvatarView _avatarView = new();
        // FocusState for Avatar
        private bool _avatarFocused;
        // Keyboard focus for the selected achievement cell, opened with MenuConfirm.
        private int _spAchievementsSelected;
        private readonly AchievementView _achievementView = new();
        private readonly MapPoolView _mapPoolView = new();

        // Keyboard shortcut edges for the GENERAL tab — these actions must fire once per press,
        // not once per Update.
        bool _spGeneralEKbPrev;
        /// <summary>
        /// Last frame's key state for E, R and M. A shortcut fires only on the frame the key goes
        /// from up to down, so holding a key does not reopen a screen every frame.
        /// </summary>
        bool _spGeneralRKbPrev;
        bool _spGeneralMKbPrev;

        // Confirms the report went through, as a brief "Reported." in place of the report action.
        public void ShowReportConfirm() => _spReportConfirmTimer = ReportConfirmTime;

        /// <summary>
        /// Seconds the "Reported." text replaces the report action; Update counts it down by
        /// Engine.DeltaTime.
        /// </summary>
        const float ReportConfirmTime = 2.5f;
        const float RankIconScale = 2f;
        const float RankIconTextGap = 7f;

        // Enough losses to call a streak a streak, and the flame it sets alight on a profile
        const int StreakThreshold = 3;
        const string StreakFirePath = "ranked_streak_fire";
        private float _spReportConfirmTimer;

        /// <summary>
        /// Example: typing "a" then "b" 0.2 s apart resets the timer to 0.35 s each time, so a
        /// single request for "ab" goes out 0.35 s after the "b".
        /// </summary>
        private const float SpSearchDebounceTime = 0.35f;
        // Set while we're waiting on a specific player: OnProfileData ignores anything else.
        private string _spExpectedProfileKey;
        // match detail overlay on top of the profile, on own page and searched page alike.
        private S2C_MatchDetailDataPayload _spDetail;
        /// <summary>
        /// Loading is true from OpenMatchDetail until the matching OnMatchDetailData. The requested
        /// id is what lets a late response for a match the player has already left be ignored.
        /// </summary>
        private bool _spDetailLoading;
        private string _spDetailRequestedId;
        /// <summary>
        /// Player ids a WATCH is still waiting on. Entries are removed as each side's replay
        /// arrives or turns out to be unavailable.
        /// </summary>
        private readonly HashSet<string> _spPendingReplayDownloads = new();
        private readonly ReplayDownloadRequest _download = new();
        private readonly DetailFocusNav _spDetailNav = new();
        /// <summary>
        /// How many split rows fit on screen. RenderSpMatchDetail writes it and UpdateSpDetailNav
        /// reads it on the next frame for scrolling, so it starts at 1 until the detail has been
        /// drawn once.
        /// </summary>
        private int _spSplitVisRows = 1;

        // Username search, but it only sends the request while the user paused typing.
        private readonly TextBuffer _spQuery = new();
        private bool _spSearchDirty;
        private float _spSearchDebounce;
        /// <summary>
        /// Drained only inside UpdateSpSearchZone, so the query buffer itself is only ever changed
        /// from Update.
        /// </summary>
        private readonly ConcurrentQueue<char> _spTyped = new();

        // The GENERAL tab's RECENT MATCHES list.
        private int _spGeneralSelected;

        // The SAVED REPLAYS tab's selected folder or replay.
        private int _spReplaysSelected;

        // The GENERAL tab's portrait: the default face, or the uploaded picture once one is set.
        private readonly PlayerPortrait _portrait = new();

        /// <summary>
        /// The order here matters. Timers, the portrait and the download helper tick every frame,
        /// even under a pop-up. Each pop-up view's Update returning true ends the frame, so nothing
        /// underneath sees that input. The search debounce runs before mouse handling, so a pending
        /// lookup still fires while the cursor is in use.
        /// </summary>
        public void Update()
        {
            if (_spReportConfirmTimer > 0f)
                _spReportConfirmTimer -= Engine.DeltaTime;
            _portrait.Update();

            // A watch that failed on the far side of the picker says why here.
            string watchFailure = ReplayManager.PendingWatchFailure;
            // Read and cleared in one step so the failure opens the blocked view once, not on
            // every frame.
            if (watchFailure != null)
            {
                ReplayManager.PendingWatchFailure = null;
                _blocked.Open(new[] { watchFailure }, null);
            }
            _download.Tick(Engine.DeltaTime);

            // Checked in the same order Render draws them, so the view that is visible is always
            // the one that takes the input.
            if (_blocked.Update())
                return;
            if (_avatarView.Update())
                return;
            if (_achievementView.Update())
                return;
            if (_mapPoolView.Update())
                return;

            // When the timer runs out, an empty query clears the shown profile instead of
            // searching for an empty name.
            if (_spSearchDirty)
            {
                _spSearchDebounce -= Engine.DeltaTime;
                if (_spSearchDebounce <= 0f)
                {
                    _spSearchDirty = false;
                    if (_spQuery.Length > 0)
                        RequestProfileByUsername(_spQuery.ToString());
                    else
                        ClearSearchedProfile();
                }
            }

            // A click or wheel movement handled this frame stops keyboard handling, so one frame
            // never moves the selection twice.
            if (HandleCursor())
                return;

            // Back inside a saved-replays folder returns to the folder list rather than leaving.
            if (_spTab == SpTab.SavedReplays && !LobbyOverlay.IsOpen && _spZone != SpZone.Search
                && Input.MenuCancel.Pressed && SavedBack())
            {
                // Consumed so the same cancel press does not also reach whatever handles cancel
                // after this page. Setting the zone back to List keeps focus in the left column on
                // the folder list that just reappeared.
                Input.MenuCancel.ConsumePress();
                Audio.Play("event:/ui/main/button_back");
                _spZone = SpZone.List;
                return;
            }

            // The pager never takes input over an open overlay. If the zone is left at PageTurn
            // when an overlay opens, it falls back to List so the overlay's own navigation runs.
            if (_spZone == SpZone.PageTurn && (_spDetail != null || LobbyOverlay.IsOpen))
                _spZone = SpZone.List;

            // Each zone handler returns true when it consumed the input.
            bool handled = _spZone switch
            {
                SpZone.List => UpdateSpListZone(),
                SpZone.Search => UpdateSpSearchZone(),
                SpZone.Tabs => UpdateSpTabsZone(),
                _ => UpdateSpPageTurnZone(),
            };
            bool searching = _spZone == SpZone.Search;
            // Only input that no zone used can turn the page. When the turn happens from the
            // search box, CloseSearch also ends the text capture begun in OpenSpSearch.
            if (!handled && _paging.TryEdgeTurn(searching) && searching)
                CloseSearch();
        }

        /// <summary>
        /// Every branch that moves focus out of the search box calls CloseSearch first, so text
        /// capture is never left running after the zone changes. Returning true ends Update for the
        /// frame; an unknown click kind returns false and keyboard handling carries on.
        /// </summary>
        private bool HandleCursor()
        {
            HandleCursorWheel();
            if (!JournalCursor.TryClick(out JournalCursor.Kind kind, out int index))
                return false;

            switch (kind)
            {
                case JournalCursor.Kind.SpSearch:
                    if (_spZone != SpZone.Search)
                    {
                        Audio.Play("event:/ui/main/rollover_down");
                        OpenSpSearch();
                    }
                    return true;
                case JournalCursor.Kind.SpTab:
                {
                    SpTab[] order = CurrentSpTabOrder;
                    // An index outside the current tab set is still counted as handled, so a click
                    // on a stale hit area does nothing instead of reaching the keyboard code.
                    if (index < 0 || index >= order.Length)
                        return true;
                    if (_spZone == SpZone.Search)
                        CloseSearch();
                    _spZone = SpZone.Tabs;
                    _spTabFocusIndex = index;
                    Audio.Play("event:/ui/main/button_select");
                    SelectSpTab(order[index]);
                    return true;
                }
                case JournalCursor.Kind.SpRow:
                    if (_spZone == SpZone.Search)
                        CloseSearch();
                    _spZone = SpZone.List;
                    // Row clicks share ActivateSpRow with keyboard confirm, so both open the same
                    // thing.
                    return ActivateSpRow(index);
                case JournalCursor.Kind.SpBack:
                    if (_spZone == SpZone.Search)
                        CloseSearch();
                    _spZone = SpZone.List;
                    Audio.Play("event:/ui/main/button_back");
                    // A click on BACK plays the back sound even at the folder list, where
                    // SavedBack returns false and nothing else changes.
                    SavedBack();
                    return true;
                case JournalCursor.Kind.SpAvatar:
                    if (_spZone == SpZone.Search)
                        CloseSearch();
                    _spZone = SpZone.List;
                    OpenAvatar();
                    return true;
                // Unlike the other row-side clicks, this one leaves _spZone as it is, because the
                // edit screen takes over from here.
                case JournalCursor.Kind.SpEditProfile:
                    if (_spZone == SpZone.Search)
                        CloseSearch();
                    Audio.Play("event:/ui/main/button_select");
                    OpenProfileEdit();
                    return true;
                case JournalCursor.Kind.SpMapPool:
                    if (_spZone == SpZone.Search)
                        CloseSearch();
                    OpenMapPool();
                    return true;
                default:
                    return false;
            }
        }

        // The wheel moves the left column's selection, one row per notch.
        private void HandleCursorWheel()
        {
            // The wheel is positive when scrolled up, so the selection moves by minus the wheel.
            // Example: selected 3, wheel +1 → 2; at row 0 with wheel +1 the clamp keeps 0 and
            // nothing plays. It is ignored while searching or while a detail or lobby overlay is
            // open, since those own the list area.
            int wheel = JournalCursor.WheelDelta;
            if (wheel == 0 || _spZone == SpZone.Search || LobbyOverlay.IsOpen || _spDetail != null)
                return;
            int count = CurrentSpRowCount;
            if (count == 0)
                return;
            // Taking the selection by ref lets one code path move whichever tab's index is
            // current. Stats falls to the GENERAL index, but its row count is 0, so the method has
            // already returned.
            ref int selected = ref CurrentSpSelectedRef();
            int next = Math.Clamp(selected - wheel, 0, count - 1);
            if (next == selected)
                return;
            selected = next;
            _spZone = SpZone.List;
            Audio.Play(wheel > 0 ? "event:/ui/main/rollover_up" : "event:/ui/main/rollover_down");
            // Scrolling down through the history can also near the end of the loaded rows, so the
            // same paging check as the keyboard path runs.
            if (_spTab == SpTab.Matches)
                MaybeLoadMoreSpMatches();
        }

        /// <summary>
        /// The single source for how many selectable rows the left column has, shared by wheel and
        /// keyboard code. Stats has none. MATCHES rebuilds the merged list on each call, so its
        /// count always includes the pages loaded so far.
        /// </summary>
        int CurrentSpRowCount
        {
            get
            {
                switch (_spTab)
                {
                    case SpTab.General: return _spProfile?.RecentMatches.Length ?? 0;
                    // Matches and lobbies interleave newest first, as one list.
                    case SpTab.Matches: return BuildMergedHistoryRows().Count;
                    case SpTab.SavedReplays:
                        return _savedFolder == null ? SavedFolders.Length : SavedEntries.Count;
                    case SpTab.Achievements: return _spProfile?.Achievements.Length ?? 0;
                    default: return 0;
                }
            }
        }

        /// <summary>
        /// Tabs without their own index fall back to the GENERAL one; the caller writes through the
        /// returned reference.
        /// </summary>
        ref int CurrentSpSelectedRef()
        {
            switch (_spTab)
            {
                case SpTab.Matches: return ref _spMatchesSelected;
                case SpTab.SavedReplays: return ref _spReplaysSelected;
                case SpTab.Achievements: return ref _spAchievementsSelected;
                default: return ref _spGeneralSelected;
            }
        }

        /// <summary>Enter/click on a left-column row: same effect as the zone-0 confirm handling.</summary>
        bool ActivateSpRow(int index)
        {
            // Each branch bounds-checks the index and stores it as the selection before acting, so
            // the keyboard cursor ends up on the row that was clicked. Out-of-range indices and
            // tabs without rows still return true, so the click counts as handled.
            if (_spTab == SpTab.General && _spProfile != null)
            {
                var rows = _spProfile.RecentMatches;
                if (index < 0 || index >= rows.Length)
                    return true;
                _spGeneralSelected = index;
                Audio.Play("event:/ui/main/button_select");
                OpenMatchDetail(rows[index].MatchId);
                return true;
            }
            if (_spTab == SpTab.Matches)
            {
                var rows = BuildMergedHistoryRows();
                if (index < 0 || index >= rows.Count)
                    return true;
                _spMatchesSelected = index;
                Audio.Play("event:/ui/main/button_select");
                var row = rows[index];
                // Lobbies and matches share one merged list, so the row kind decides between the
                // lobby overlay, given this profile's id and name, and a match-detail request.
                if (row.IsLobby)
                    LobbyOverlay.Open(row.Lobby.Id, _spProfile?.PlayerId, _spProfile?.Username);
                else
                    OpenMatchDetail(row.Match.MatchId);
                return true;
            }
            if (_spTab == SpTab.SavedReplays)
            {
                _spReplaysSelected = index;
                ActivateSavedRow();
                return true;
            }

            if (_spTab == SpTab.Achievements)
                OpenAchievement(index);
            return true;
        }

        /// <summary>
        /// Overlays take the frame first. Each tab then runs its own up/down/confirm handling and
        /// sets movedDown when it dealt with down itself. The fallback below then only sends down
        /// to the pager for tabs that didn't, such as Stats, or GENERAL before its profile has
        /// loaded. MenuRight from any tab enters the right column.
        /// </summary>
        private bool UpdateSpListZone()
        {
            if (LobbyOverlay.IsOpen)
            {
                LobbyOverlay.Update();
                return true;
            }
            if (_spDetail != null)
            {
                UpdateSpDetailNav();
                return true;
            }
            bool movedDown = false;

            // GENERAL-tab shortcuts
            if (_spTab == SpTab.General && _spProfile != null)
            {
                // Shortcut letters are read straight from the keyboard instead of through menu
                // bindings. The previous-state flags are updated on both the firing and non-firing
                // paths, so a key held across frames fires only once.
                var kb = Keyboard.GetState();

                // "E" — "Edit my profile" (own profile only)
                bool ePressed = kb.IsKeyDown(Keys.E);
                if (SpViewingOwnProfile && ePressed && !_spGeneralEKbPrev)
                {
                    _spGeneralEKbPrev = ePressed;
                    Audio.Play("event:/ui/main/button_select");
                    OpenProfileEdit();
                    return true;
                }
                _spGeneralEKbPrev = ePressed;

                // "R" — "Report this player" (other profiles only)
                bool rPressed = kb.IsKeyDown(Keys.R);
                if (!SpViewingOwnProfile && rPressed && !_spGeneralRKbPrev)
                {
                    _spGeneralRKbPrev = rPressed;
                    Audio.Play("event:/ui/main/button_select");
                    OpenReportPlayer();
                    return true;
                }
                _spGeneralRKbPrev = rPressed;

                // "M" — "View this player's map pool", beside REPORT
                bool mPressed = kb.IsKeyDown(Keys.M);
                // Unlike E and R, the map pool shortcut works on your own profile and on others'.
                if (mPressed && !_spGeneralMKbPrev)
                {
                    _spGeneralMKbPrev = mPressed;
                    OpenMapPool();
                    return true;
                }
                _spGeneralMKbPrev = mPressed;

                // The portrait is a focus state rather than a control with its own cursor, reached
                // by pressing up from the first row.
                if (_avatarFocused)
                {
                    // Down leaves the portrait and puts focus back on row 0, since the portrait
                    // was only reachable from there.
                    if (RawMenuInput.PressedOrRepeating(Input.MenuDown))
                    {
                        _avatarFocused = false;
                        Audio.Play("event:/ui/main/rollover_down");
                        return true;
                    }
                    if (Input.MenuConfirm.Pressed)
                    {
                        OpenAvatar();
                        return true;
                    }
                }
                else if (_spGeneralSelected == 0 && RawMenuInput.PressedOrRepeating(Input.MenuUp))
                {
                    _avatarFocused = true;
                    Audio.Play("event:/ui/main/rollover_up");
                    return true;
                }

                var rows = _spProfile.RecentMatches;
                // Up at row 0 is handled above (it focuses the portrait), so this only moves
                // within the list.
                if (RawMenuInput.PressedOrRepeating(Input.MenuUp) && _spGeneralSelected > 0)
                {
                    _spGeneralSelected--;
                    Audio.Play("event:/ui/main/rollover_up");
                }
                if (RawMenuInput.PressedOrRepeating(Input.MenuDown))
                {
                    movedDown = true;
                    // With no recent matches, Length - 1 is -1, so the first down already hands
                    // focus to the pager.
                    if (_spGeneralSelected < rows.Length - 1)
                    {
                        _spGeneralSelected++;
                        Audio.Play("event:/ui/main/rollover_down");
                    }
                    else
                    {
                        Audio.Play("event:/ui/main/rollover_down");
                        _spZone = SpZone.PageTurn;
                        return true;
                    }
                }
                // Without the Length check, confirm on an empty list would index row 0 and throw.
                if (Input.MenuConfirm.Pressed && rows.Length > 0)
                {
                    Audio.Play("event:/ui/main/button_select");
                    OpenMatchDetail(rows[_spGeneralSelected].MatchId);
                    return true;
                }
            }
            else if (_spTab == SpTab.Matches)
            {
                // Rebuilt every frame, so rows that arrive from a page response show up straight
                // away.
                var rows = BuildMergedHistoryRows();
                if (RawMenuInput.PressedOrRepeating(Input.MenuUp) && _spMatchesSelected > 0)
                {
                    _spMatchesSelected--;
                    Audio.Play("event:/ui/main/rollover_up");
                }
                if (RawMenuInput.PressedOrRepeating(Input.MenuDown))
                {
                    movedDown = true;
                    if (_spMatchesSelected < rows.Count - 1)
                    {
                        _spMatchesSelected++;
                        Audio.Play("event:/ui/main/rollover_down");
                        // Moving down near the end may request the next match and lobby pages; see
                        // MaybeLoadMoreSpMatches.
                        MaybeLoadMoreSpMatches();
                    }
                    else
                    {
                        // At the last row, down goes to the pager only once both histories are
                        // fully loaded, or when the list is empty. Example: 2 of 3 match pages
                        // loaded leaves the cursor where it is, so the extra rows have a place to
                        // arrive below it.
                        bool reallyAllLoaded = rows.Count == 0
                            || (_spMatchesLoadedPage >= _spMatchesTotalPages
                               && _spLobbiesLoadedPage >= _spLobbiesTotalPages);
                        if (reallyAllLoaded)
                        {
                            Audio.Play("event:/ui/main/rollover_down");
                            _spZone = SpZone.PageTurn;
                            return true;
                        }
                    }
                }
                if (Input.MenuConfirm.Pressed && rows.Count > 0)
                {
                    Audio.Play("event:/ui/main/button_select");
                    var row = rows[_spMatchesSelected];
                    if (row.IsLobby)
                        LobbyOverlay.Open(row.Lobby.Id, _spProfile?.PlayerId, _spProfile?.Username);
                    else
                        OpenMatchDetail(row.Match.MatchId);
                    return true;
                }
            }
            else if (_spTab == SpTab.SavedReplays)
            {
                // The count is the folder list's length at the top level and the folder's entries
                // inside one.
                int count = CurrentSpRowCount;
                // Only a folder's list has the BACK row above it; and only once a list is actually
                // open, so the first visit to the tab still opens on the top row.
                if (!SavedBackAvailable)
                    _savedBackFocused = false;
                else if (count == 0)
                    _savedBackFocused = true;

                // On BACK, down moves into the list at row 0, unless the folder is empty: then
                // there is nowhere to go but the pager. Confirm leaves the folder just as cancel
                // does.
                if (_savedBackFocused)
                {
                    // BACK lives above the top row, so up has nowhere to go.
                    if (RawMenuInput.PressedOrRepeating(Input.MenuDown))
                    {
                        movedDown = true;
                        Audio.Play("event:/ui/main/rollover_down");
                        if (count == 0)
                        {
                            _spZone = SpZone.PageTurn;
                            return true;
                        }
                        _savedBackFocused = false;
                        _spReplaysSelected = 0;
                    }
                    if (Input.MenuConfirm.Pressed)
                    {
                        Audio.Play("event:/ui/main/button_back");
                        SavedBack();
                        return true;
                    }
                }
                else
                {
                    // Up from row 0 climbs to BACK only inside a folder; at the folder list there
                    // is nothing above the first row.
                    if (RawMenuInput.PressedOrRepeating(Input.MenuUp))
                    {
                        if (_spReplaysSelected > 0)
                        {
                            _spReplaysSelected--;
                            Audio.Play("event:/ui/main/rollover_up");
                        }
                        else if (SavedBackAvailable)
                        {
                            _savedBackFocused = true;
                            Audio.Play("event:/ui/main/rollover_up");
                        }
                    }
                    if (RawMenuInput.PressedOrRepeating(Input.MenuDown))
                    {
                        movedDown = true;
                        // Past the last row, down goes to the pager, as on the other tabs.
                        if (_spReplaysSelected < count - 1)
                        {
                            _spReplaysSelected++;
                            Audio.Play("event:/ui/main/rollover_down");
                        }
                        else
                        {
                            Audio.Play("event:/ui/main/rollover_down");
                            _spZone = SpZone.PageTurn;
                            return true;
                        }
                    }
                    // A folder-list row opens that folder; a replay row starts local playback.
                    // Both go through ActivateSavedRow.
                    if (Input.MenuConfirm.Pressed && count > 0)
                    {
                        ActivateSavedRow();
                        return true;
                    }
                }
            }
            else if (_spTab == SpTab.Achievements)
            {
                // A two-dimensional grid: up/down move a full row at a time, left/right step a
                // cell sideways.
                int n = CurrentSpRowCount;
                // The column comes from the selection as it was at the start of the frame. Example
                // with 12 achievements and 5 columns: lastRowStart = (11 / 5) * 5 = 10, so any
                // cell from 10 on is in the bottom row, where down hands focus to the pager.
                int columns = AchievementColumns;
                int column = _spAchievementsSelected % columns;
                if (RawMenuInput.PressedOrRepeating(Input.MenuUp) && _spAchievementsSelected >= columns)
                {
                    _spAchievementsSelected -= columns;
                    Audio.Play("event:/ui/main/rollover_up");
                }
                if (RawMenuInput.PressedOrRepeating(Input.MenuDown))
                {
                    movedDown = true;
                    int lastRowStart = ((n - 1) / columns) * columns;
                    if (_spAchievementsSelected < lastRowStart)
                    {
                        // A row below may be short. Example with n = 12: from cell 7, down would
                        // be 12, which doesn't exist, so it clamps to 11, the last cell.
                        _spAchievementsSelected = Math.Min(_spAchievementsSelected + columns, n - 1);
                        Audio.Play("event:/ui/main/rollover_down");
                    }
                    else
                    {
                        // Nothing below: down moves on to the pager.
                        Audio.Play("event:/ui/main/rollover_down");
                        _spZone = SpZone.PageTurn;
                        return true;
                    }
                }
                // Left stops at column 0 instead of wrapping to the previous row. Returning at
                // once keeps a single press from also being seen by the MenuRight check below.
                if (RawMenuInput.PressedOrRepeating(Input.MenuLeft) && column > 0)
                {
                    _spAchievementsSelected--;
                    Audio.Play("event:/ui/main/rollover_up");
                    return true;
                }
                // Right stops at the last column and at the last cell, so a short final row can't
                // be stepped past its end.
                if (RawMenuInput.PressedOrRepeating(Input.MenuRight) && column < columns - 1
                    && _spAchievementsSelected < n - 1)
                {
                    _spAchievementsSelected++;
                    Audio.Play("event:/ui/main/rollover_down");
                    return true;
                }
                if (Input.MenuConfirm.Pressed && n > 0)
                {
                    OpenAchievement(_spAchievementsSelected);
                    return true;
                }
            }

            // Tabs that never handled down themselves still let down reach the pager.
            if (!movedDown && RawMenuInput.PressedOrRepeating(Input.MenuDown))
            {
                Audio.Play("event:/ui/main/rollover_down");
                _spZone = SpZone.PageTurn;
                return true;
            }
            if (Input.MenuRight.Pressed)
            {
                EnterSpRightColumn();
                return true;
            }
            return false;
        }

        /// <summary>
        /// MenuRight from the list: enters the right column — the tab list on your own profile,
        /// the search box otherwise.
        /// </summary>
        private void EnterSpRightColumn()
        {
            // Also used as the exit callback for the lobby overlay and the detail navigation, so
            // leaving those to the right lands in the same place MenuRight from the list does. On
            // your own page there is no search box, so focus goes to the first tab.
            Audio.Play("event:/ui/main/rollover_down");
            if (_isMine)
            {
                _spZone = SpZone.Tabs;
                _spTabFocusIndex = 0;
                return;
            }
            OpenSpSearch();
        }

        /// <summary>Are any of this match's replays missing from disk? Pure filesystem check.</summary>
        private bool SpCanDoDownload()
        {
            // Recomputed every frame from the filesystem, so Download stops being offered once
            // both replays are on disk.
            return SpMissingLocalReplays().Count > 0;
        }

        /// <summary>Is the detail being looked at your own match?</summary>
        private bool SpIsOwnMatch()
        {
            // False with no detail loaded or no known own player id. The result is passed to the
            // local-replay lookup and to the download helper alongside the match's identifiers.
            var me = CelesteRankedModule.Match?.PlayerId;
            return _spDetail != null && me != null
                                     && (_spDetail.Player1.PlayerId == me || _spDetail.Player2.PlayerId == me);
        }

        /// <summary>Sides the server says have a replay that aren't already on disk.</summary>
        private List<(string playerId, string username)> SpMissingLocalReplays()
        {
            // Only sides the server flags as having a replay are checked, so the list holds zero,
            // one or two entries. With no detail loaded it comes back empty, which also makes
            // SpCanDoDownload false.
            var missing = new List<(string playerId, string username)>();
            if (_spDetail == null)
                return missing;
            bool ownMatch = SpIsOwnMatch();
            void Check(bool hasReplay, string playerId, string username)
            {
                if (hasReplay
                    && !ReplayManager.HasLocalReplay(_spDetail.MatchId, playerId, username, _spDetail.MapCode,
                        _spDetail.CompletedAt, ownMatch))
                    missing.Add((playerId, username));
            }
            Check(_spDetail.Player1HasReplay, _spDetail.Player1.PlayerId, _spDetail.Player1.Username);
            Check(_spDetail.Player2HasReplay, _spDetail.Player2.PlayerId, _spDetail.Player2.Username);
            return missing;
        }

        /// <summary>
        /// Opens the profile of one side of the match detail: 0 the left player, 1 the right.
        /// </summary>
        private void OpenDetailPlayer(int index)
        {
            // The index refers to the sides as displayed. OwnerOnTheLeft may have swapped the
            // server's order, so 0 is always whoever is drawn on the left.
            if (_spDetail == null)
                return;
            var player = index == 0 ? _spDetail.Player1 : _spDetail.Player2;
            _openProfile(player.PlayerId, player.Username);
        }

        private void UpdateSpDetailNav()
        {
            // If Download is focused but no longer offered, focus moves to Watch before the nav
            // update, so it never rests on a hidden action. The marquee for the selected room name
            // restarts when the selected row changes or when focus comes back to the list from a
            // side control.
            SpMarqueeTime += Engine.DeltaTime;
            bool canWatch = _spDetail != null && (_spDetail.Player1HasReplay || _spDetail.Player2HasReplay);
            bool canOfferDownload = SpCanDoDownload();
            if (_spDetailNav.Current == DetailFocusNav.Focus.Download && !canOfferDownload)
                _spDetailNav.ForceFocus(DetailFocusNav.Focus.Watch);
            int marqueeKeyBefore = _spDetailNav.SelectedIndex;
            bool returningFromSide = _spDetailNav.Current != DetailFocusNav.Focus.List;
            // Zero rooms when no detail has arrived yet; the nav then has nothing to scroll.
            int roomCount = _spDetail?.Rooms.Length ?? 0;

            // The nav gets this frame's row count, which actions exist and the visible row count
            // from the last render, plus what to do for close, watch, download, exiting to the
            // right column and opening either player. The empty lambda fills a callback this page
            // has no action for.
            _spDetailNav.Update(
                roomCount,
                canWatch,
                canWatch,
                canOfferDownload,
                canOfferDownload,
                _spSplitVisRows,
                CloseMatchDetail,
                () =>
                {
                    // The availability checks run again inside the callbacks, so a WATCH or
                    // download already underway cannot be started a second time.
                    if (canWatch && !_spDetailDownloading) RequestWatchReplay();
                },
                () =>
                {
                    if (canOfferDownload && !_spDetailDownloading) RequestDownloadOnlyReplay();
                },
                _ => { },
                EnterSpRightColumn,
                OpenDetailPlayer);

            bool resetMarquee = _spDetailNav.SelectedIndex != marqueeKeyBefore
                                     || (returningFromSide && _spDetailNav.Current == DetailFocusNav.Focus.List);
            if (resetMarquee)
                SpMarqueeTime = 0f;
        }

        /// <summary>
        /// The order of these checks matters. Left first tries to move the caret, and only when the
        /// caret is already at the start does the second MenuLeftWhileTyping check count as
        /// leaving. Down ends text capture itself, because calling CloseSearch would also reset the
        /// zone to List instead of Tabs.
        /// </summary>
        private bool UpdateSpSearchZone()
        {
            // Left/right move the caret while there's room to.
            if (RawMenuInput.MenuLeftWhileTyping() && _spQuery.MoveLeft())
                return true;
            if (RawMenuInput.MenuRightWhileTyping() && _spQuery.MoveRight())
                return true;

            // Cancel, or Left at the start of the box, drops back to the list; the query stays.
            if (RawMenuInput.MenuCancelWhileTyping() || RawMenuInput.MenuLeftWhileTyping())
            {
                // Pause is consumed as well as cancel, so the key that closes the box does not
                // also pause or leave the journal this frame.
                Input.MenuCancel.ConsumePress();
                Input.Pause.ConsumePress();
                Audio.Play("event:/ui/main/rollover_up");
                CloseSearch();
                return true;
            }
            if (RawMenuInput.MenuDownWhileTyping())
            {
                Audio.Play("event:/ui/main/rollover_down");
                TextInputField.End(OnSpCharTyped);
                _spZone = SpZone.Tabs;
                _spTabFocusIndex = 0;
                return true;
            }

            // Everything queued since the last frame is applied in order. Char 8 is backspace;
            // other control characters are dropped. A new lookup is scheduled only when the buffer
            // reports that it actually changed.
            while (_spTyped.TryDequeue(out char c))
            {
                if (c == (char)8)
                {
                    if (_spQuery.Backspace())
                        MarkSpSearchDirty();
                }
                else if (!char.IsControl(c) && _spQuery.Insert(c))
                {
                    MarkSpSearchDirty();
                }
            }

            return false;
        }

        /// <summary>
        /// Up from the first tab opens the search box on the search page; on your own page that
        /// press is swallowed, since there is nothing above. Down past the last tab goes to the
        /// pager, left goes back to the list, and confirm shows the focused tab while keeping focus
        /// in the tab column.
        /// </summary>
        private bool UpdateSpTabsZone()
        {
            if (RawMenuInput.PressedOrRepeating(Input.MenuUp))
            {
                if (_spTabFocusIndex == 0)
                {
                    if (!_isMine)
                    {
                        Audio.Play("event:/ui/main/rollover_up");
                        OpenSpSearch();
                    }
                    return true;
                }
                _spTabFocusIndex--;
                Audio.Play("event:/ui/main/rollover_up");
            }
            if (RawMenuInput.PressedOrRepeating(Input.MenuDown))
            {
                if (_spTabFocusIndex >= CurrentSpTabNames.Length - 1)
                {
                    Audio.Play("event:/ui/main/rollover_down");
                    _spZone = SpZone.PageTurn;
                    return true;
                }
                _spTabFocusIndex++;
                Audio.Play("event:/ui/main/rollover_down");
            }
            if (Input.MenuLeft.Pressed)
            {
                Audio.Play("event:/ui/main/rollover_up");
                _spZone = SpZone.List;
                return true;
            }
            if (Input.MenuConfirm.Pressed)
            {
                SelectSpTab(CurrentSpTabOrder[_spTabFocusIndex]);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only up is handled here; left/right and other input fall through to the pager via
        /// TryEdgeTurn in Update.
        /// </summary>
        private bool UpdateSpPageTurnZone()
        {
            if (RawMenuInput.PressedOrRepeating(Input.MenuUp))
            {
                Audio.Play("event:/ui/main/rollover_up");
                _spZone = SpZone.Tabs;
                // Pager never enters the list, so up from pager lands on the last tab.
                _spTabFocusIndex = CurrentSpTabNames.Length - 1;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Switching tabs closes every overlay and pop-up, so the new tab's content is what
        /// appears. MATCHES fetches its first pages only when that list is empty and a profile is
        /// loaded, so coming back to the tab reuses what was already fetched.
        /// </summary>
        private void SelectSpTab(SpTab tab)
        {
            Audio.Play("event:/ui/main/button_select");
            _spTab = tab;
            CloseMatchDetail();
            LobbyOverlay.Close();
            CloseAvatar();
            CloseAchievement();

            if (tab == SpTab.Matches && _spMatches.Count == 0 && _spProfile != null)
                RequestSpMatchesPage(1);
            if (tab == SpTab.Matches && _spLobbies.Count == 0 && _spProfile != null)
                RequestSpLobbiesPage(1);
            // The local index is invalidated on every entry, as OpenSavedFolder also does, so the
            // counts and lists shown come from a fresh listing.
            if (tab == SpTab.SavedReplays)
            {
                // Re-entering the tab starts at the folder list, not wherever it was left.
                CloseSavedFolder();
                LocalReplayIndex.Invalidate();
            }
        }

        //search
        private void OpenSpSearch()
        {
            // Characters still queued from an earlier session are thrown away before capture
            // starts, so stray input never lands in the box. The caret starts after the existing
            // query.
            _spZone = SpZone.Search;
            _spQuery.CaretToEnd();

            while (_spTyped.TryDequeue(out _)) { }
            TextInputField.Begin(OnSpCharTyped);
        }

        /// <summary>
        /// The query text stays; only the zone and the text capture end.
        /// </summary>
        public void CloseSearch()
        {
            _spZone = SpZone.List;
            TextInputField.End(OnSpCharTyped);
        }
        // To be passed into TextInputField
        // callback called within a polling on background thread 
        private void OnSpCharTyped(char c) => _spTyped.Enqueue(c);   

        // Debounced: each keystroke restarts the timer; the lookup fires SpSearchDebounceTime later.
        private void MarkSpSearchDirty()
        {
            _spSearchDirty = true;
            _spSearchDebounce = SpSearchDebounceTime;
        }

        /// <summary>
        /// Resets everything tied to the previous profile before asking for the new one. The
        /// expected key is the bare player id, which OnProfileData compares against p.PlayerId.
        /// Loading is set only when connected, so offline the page says so instead of waiting
        /// forever.
        /// </summary>
        public void OpenProfile(string playerId, string username = null)
        {
            _spZone = SpZone.List;
            _spTab = SpTab.General;
            _spGeneralSelected = 0;
            _avatarFocused = false;
            ResetSpMatches();
            CloseMatchDetail();
            LobbyOverlay.Close();
            CloseAvatar();
            CloseAchievement();
            _spProfile = null;
            _spProfileLoading = ClientConnected;

            _spExpectedProfileKey = playerId;

            // The name the page shows until the response arrives with the real one — a search
            // query already names them, a direct open (lobby overlay's player cell) doesn't.
            if (username != null)
                _spQuery.Set(username);

            // A null client simply means no request goes out; the page then shows its
            // not-connected text.
            CelesteRankedModule.Client?.SendProfileRequest(playerId);
        }

        // Own profile asks the server again rather than holding a copy, so an uploaded avatar
        // (or an approval having moved it to a new one) appears without a restart.
        public void OpenMyProfile()
        {
            // The zone is left as it is, so reopening your own page keeps focus where it was. The
            // saved-replays selection is reset here, but OpenProfile leaves it alone.
            _spTab = SpTab.General;
            _spGeneralSelected = 0;
            _spReplaysSelected = 0;
            CloseMatchDetail();
            LobbyOverlay.Close();
            CloseAvatar();
            ResetSpMatches();
            CloseAchievement();
            _spProfile = null;
            _spProfileLoading = ClientConnected;
            _spExpectedProfileKey = CelesteRankedModule.Match?.PlayerId;
            
            // Sends C2S_ProfileRequest, and SpExpectedProfileKey = our id. Within OnProfileData,
            // handle the match from the key above
            CelesteRankedModule.Client?.SendProfileRequest();
        }
        
        /// <summary>
        /// While a match detail, its load or the lobby overlay is up, only the profile data is
        /// refreshed, so the overlay the player is looking at stays open. Otherwise the whole page
        /// is reopened through OpenMyProfile.
        /// </summary>
        public void EnsureMyProfile()
        {
            if (_spDetail != null || _spDetailLoading || LobbyOverlay.IsOpen)
            {
                _spExpectedProfileKey = CelesteRankedModule.Match?.PlayerId;
                if (_spProfile == null)
                    _spProfileLoading = ClientConnected;
                CelesteRankedModule.Client?.SendProfileRequest();
                return;
            }
            OpenMyProfile();
        }
        
        /// <summary>
        /// Also cancels any pending debounced lookup, so a cleared box does not fire a search a
        /// moment later.
        /// </summary>
        public void ResetSearch()
        {
            _spQuery.Clear();
            _spSearchDirty = false;
            if (_spZone == SpZone.Search)
                CloseSearch();
            ClearSearchedProfile();
        }

        /// <summary>True while a match-detail overlay (or its load) is up for this match.</summary>
        public bool ShowsMatchDetail(string matchId) =>
            (_spDetail != null || _spDetailLoading) && _spDetailRequestedId == matchId;

        /// <summary>
        /// The key is lowercased, so the response matches whatever case the server returns.
        /// Example: searching "Abc" stores "username:abc", which matches a response whose Username
        /// is "ABC". Unlike OpenProfile, the current profile is kept on screen until the reply
        /// arrives.
        /// </summary>
        private void RequestProfileByUsername(string username)
        {
            _spProfileLoading = ClientConnected;
            _spExpectedProfileKey = "username:" + username.ToLowerInvariant();
            _spTab = SpTab.General;
            _spGeneralSelected = 0;
            ResetSpMatches();
            CloseMatchDetail();
            CloseAchievement();

            // Sends C2S_ProfileRequest with null PlayerID, and a username specified
            // C2S_ProfileRequest(using PlayerId; or username), got S2C_ProfileDataPayload
            CelesteRankedModule.Client?.SendProfileRequest(null, username);
        }

        /// <summary>
        /// Clearing the expected key also makes any reply still in flight for the old search be
        /// ignored.
        /// </summary>
        private void ClearSearchedProfile()
        {
            _spProfile = null;
            _spProfileLoading = false;
            _spExpectedProfileKey = null;
            _spTab = SpTab.General;
            _spGeneralSelected = 0;
            _avatarFocused = false;
            ResetSpMatches();
            CloseMatchDetail();
            LobbyOverlay.Close();
            CloseAvatar();
            CloseAchievement();
        }

        /// <summary>
        /// Total pages go back to 1 and loaded pages to 0, so the next RequestSpMatchesPage(1) and
        /// RequestSpLobbiesPage(1) are allowed through.
        /// </summary>
        private void ResetSpMatches()
        {
            _spMatches.Clear();
            _spMatchesSelected = 0;
            _spMatchesLoadedPage = 0;
            _spMatchesTotalPages = 1;
            _spMatchesLoading = false;
            _spLobbies.Clear();
            _spLobbiesLoadedPage = 0;
            _spLobbiesTotalPages = 1;
            _spLobbiesLoading = false;
        }

        /// <summary>
        /// Example: 20 matches and 10 lobbies give 30 merged rows. Selection 24 or later asks for
        /// more, while 23 returns early. Each list is requested only if it has pages left and
        /// nothing is already in flight.
        /// </summary>
        private void MaybeLoadMoreSpMatches()
        {
            // Only the matches tab pages; the general tab shows its own 6 most recent.
            int mergedCount = _spMatches.Count + _spLobbies.Count;
            if (_spMatchesSelected < mergedCount - 6)
                return;
            if (!_spMatchesLoading && _spMatchesLoadedPage < _spMatchesTotalPages)
                RequestSpMatchesPage(_spMatchesLoadedPage + 1);
            // Merged view sorts across both, each per-page, so a match from a later match page can
            // still land above a not-yet-fetched lobby history page's rows. Page that too.
            if (!_spLobbiesLoading && _spLobbiesLoadedPage < _spLobbiesTotalPages)
                RequestSpLobbiesPage(_spLobbiesLoadedPage + 1);
        }

        /// <summary>
        /// Without a profile there is no player id to ask about. The loading flag stays set until
        /// OnPlayerMatchesData clears it.
        /// </summary>
        private void RequestSpMatchesPage(int page)
        {
            if (_spProfile == null || _spMatchesLoading)
                return;
            _spMatchesLoading = true;
            CelesteRankedModule.Client?.SendPlayerMatchesRequest(_spProfile.PlayerId, page);
        }

        private void RequestSpLobbiesPage(int page)
        {
            if (_spProfile == null || _spLobbiesLoading)
                return;
            _spLobbiesLoading = true;
            CelesteRankedModule.Client?.SendLobbyHistoryRequest(_spProfile.PlayerId, page);
        }

        /// <summary>
        /// The old detail is cleared and navigation reset before the request goes out, so the
        /// overlay shows "Loading..." at once instead of the previous match's contents.
        /// </summary>
        public void OpenMatchDetail(string matchId)
        {
            _spDetail = null;
            _spDetailLoading = true;
            _spDetailRequestedId = matchId;
            _spDetailNav.Reset();
            CelesteRankedModule.Client?.SendMatchDetailRequest(matchId);
        }

        /// <summary>
        /// Clearing the requested id is what makes a detail response that arrives after closing get
        /// dropped. Pending WATCH ids and the download helper are reset too, so replay callbacks
        /// for this match no longer count.
        /// </summary>
        private void CloseMatchDetail()
        {
            _spDetail = null;
            _spDetailLoading = false;
            _spDetailRequestedId = null;
            _spPendingReplayDownloads.Clear();
            _download.Reset();
        }

        /// <summary>
        /// WATCH: downloads each side's replay and hands them to playback together.
        /// </summary>
        private void RequestWatchReplay()
        {
            // Without a map code nothing is requested. The pending set is filled with every side
            // being fetched before playback is asked for, so _spDetailDownloading stays true until
            // each side has arrived or been reported unavailable.
            if (_spDetail == null || string.IsNullOrEmpty(_spDetail.MapCode))
                return;
            if (!ReplayManager.TryPickReplayRoles(_spDetail, DetailOwnerId, out string metronomeId,
                    out var otherIds))
                return;

            _spPendingReplayDownloads.Clear();
            _spPendingReplayDownloads.Add(metronomeId);
            foreach (var id in otherIds)
                _spPendingReplayDownloads.Add(id);

            // Each other side is paired with its display name from the detail, since the watch
            // call takes ids and names together.
            var candidates = otherIds.ConvertAll(id =>
                (playerId: id, username: ReplayManager.UsernameFor(_spDetail, id)));
            ReplayManager.WatchReplay(
                _spDetail.MatchId,
                _spDetail.MapCode,
                metronomeId,
                ReplayManager.UsernameFor(_spDetail, metronomeId),
                candidates,
                _spDetail.CompletedAt, null);
        }

        private void RequestDownloadOnlyReplay()
        {
            if (_spDetail == null)
                return;
            // Only sides missing from disk are fetched, so a match with one local replay downloads
            // just the other.
            _download.Start(_spDetail.MatchId, _spDetail.MapCode, _spDetail.CompletedAt,
                SpMissingLocalReplays(), SpIsOwnMatch());
        }

        /// <summary>
        /// A reply is applied only while some profile is awaited, and only when it matches the
        /// awaited id or lowercase username key; anything else is dropped. On the search page, a
        /// search that finds your own profile resets the search and opens your profile through the
        /// callback instead of showing it here.
        /// </summary>
        public void OnProfileData(S2C_ProfileDataPayload p)
        {
            if (_spExpectedProfileKey == null)
                return;

            bool isResponseForRequestedPlayer =
                (_spExpectedProfileKey == p.PlayerId)
                || (_spExpectedProfileKey == "username:" + p.Username.ToLowerInvariant());

            if (!isResponseForRequestedPlayer)
                return;

            if (!_isMine && p.PlayerId == CelesteRankedModule.Match?.PlayerId)
            {
                ResetSearch();
                _openProfile(p.PlayerId, p.Username);
                return;
            }

            // Missing achievement arrays read as empty.
            p = p with
            {
                Achievements = p.Achievements ?? Array.Empty<string>(),
                AchievementBests = p.AchievementBests ?? Array.Empty<AchievementBest>(),
                AchievementCounts = p.AchievementCounts ?? Array.Empty<AchievementCount>(),
            };
            // The achievement arrays were normalized just above, so render and navigation code can
            // use .Length on them without null checks.
            _spProfile = p;
            _spProfileLoading = false;
            // Clamped to the grid rather than reset, so a refresh doesn't send the cursor home.
            _spAchievementsSelected = Math.Min(_spAchievementsSelected, Math.Max(0, p.Achievements.Length - 1));
            
            // An uploaded picture comes with the payload; otherwise the default portrait. A losing
            // streak swaps in the deadpan face.

            bool onLosingStreak = OnLosingStreak(p);
            // The deadpan picture is used only when the streak calls for it and the avatar
            // actually supplies one (non-empty); otherwise its normal picture is shown.
            if (p.Avatar != null)
                _portrait.LoadCustom(onLosingStreak && p.Avatar.Deadpan.Length > 0
                    ? p.Avatar.Deadpan
                    : p.Avatar.Normal);
            else
                _portrait.Load(useOwnSkin: false, expression: onLosingStreak ? "deadpan" : "normal");
        }

        /// <summary>
        /// Only errors for a profile request that is still loading are handled. Clearing the
        /// expected key makes any late profile reply for it be ignored.
        /// </summary>
        public void OnClientError(S2C_ErrorPayload p)
        {
            if (p.InResponseTo != "profile.request")
                return;
            if (!_spProfileLoading)
                return;

            _spExpectedProfileKey = null;
            _spProfileLoading = false;
        }

        /// <summary>
        /// Drops replies for any match other than the one last requested, including replies that
        /// arrive after the detail was closed.
        /// </summary>
        public void OnMatchDetailData(S2C_MatchDetailDataPayload p)
        {
            if (p.MatchId != _spDetailRequestedId)
                return;
            // The chosen profile on the left and its opponent on the right, whichever order the
            // server listed them in — so a side's replay being arrowed through always stays on
            // the same side of the screen.
            _spDetail = OwnerOnTheLeft(p);
            _spDetailLoading = false;
        }

        /// <summary>
        /// The server's order is kept unless the owner is Player2; then both players, their replay
        /// flags and every room's two times are swapped together. Example: owner is Player2 with
        /// room times (41000, 39500) → stored as Player1 = owner with times (39500, 41000). Rooms
        /// are rebuilt with record copies, so the payload that was received is left unchanged.
        /// </summary>
        private S2C_MatchDetailDataPayload OwnerOnTheLeft(S2C_MatchDetailDataPayload p)
        {
            string ownerId = DetailOwnerId;
            if (ownerId == null || p.Player2.PlayerId != ownerId)
                return p;
            return p with
            {
                Player1 = p.Player2,
                Player2 = p.Player1,
                Player1HasReplay = p.Player2HasReplay,
                Player2HasReplay = p.Player1HasReplay,
                Rooms = Array.ConvertAll(p.Rooms, r => r with
                {
                    Player1TimeMs = r.Player2TimeMs,
                    Player2TimeMs = r.Player1TimeMs,
                }),
            };
        }

        /// <summary>
        /// Delivered for every replay that arrives: the lobby overlay and a pending download take
        /// theirs first.
        /// </summary>
        public void OnReplayReady(string matchId, string playerId, ReplayFile file)
        {
            // The lobby overlay sees every replay first. The download helper then claims the
            // replays its download-only request is waiting for, and only what neither took counts
            // toward the WATCH pending set, with a sound when a side arrives.
            LobbyOverlay.OnReplayReady(matchId, playerId, file);
            if (_download.OnReady(matchId, playerId))
                return;
            if (_spDetail == null || _spDetail.MatchId != matchId)
                return;
            if (_spPendingReplayDownloads.Remove(playerId))
                Audio.Play("event:/ui/main/button_select");
        }

        public void OnReplayUnavailable(string matchId, string playerId)
        {
            // Both earlier consumers are told first, just as OnReplayReady does.
            LobbyOverlay.OnReplayUnavailable(matchId, playerId);
            if (_download.OnUnavailable(matchId, playerId))
                return;
            if (_spDetail == null || _spDetail.MatchId != matchId)
                return;
            // A side nobody recorded is no reason to keep waiting.
            _spPendingReplayDownloads.Remove(playerId);
        }

        /// <summary>
        /// Replies for anyone other than the loaded profile are dropped. Page 1 replaces the list,
        /// so a refetch from scratch doesn't duplicate rows; later pages append. Clearing the
        /// loading flag lets MaybeLoadMoreSpMatches ask for the next page.
        /// </summary>
        public void OnPlayerMatchesData(S2C_PlayerMatchesDataPayload p)
        {
            if (p.PlayerId != _spProfile?.PlayerId)
                return;
            if (p.Page == 1)
                _spMatches.Clear();
            _spMatches.AddRange(p.Matches);
            _spMatchesLoadedPage = p.Page;
            _spMatchesTotalPages = p.TotalPages;
            _spMatchesLoading = false;
        }

        /// <summary>
        /// Same paging rules as OnPlayerMatchesData, applied to the lobby half of the merged
        /// history.
        /// </summary>
        public void OnLobbyHistoryData(S2C_LobbyHistoryDataPayload p)
        {
            if (p.PlayerId != _spProfile?.PlayerId)
                return;
            if (p.Page == 1)
                _spLobbies.Clear();
            _spLobbies.AddRange(p.Lobbies);
            _spLobbiesLoadedPage = p.Page;
            _spLobbiesTotalPages = p.TotalPages;
            _spLobbiesLoading = false;
        }

        /// <summary>
        /// The divider is drawn between the shell and the columns, so both columns' contents sit
        /// above it.
        /// </summary>
        public void Render(float a)
        {
            _renderPageShell(a, _isMine ? "MY PROFILE" : "SEARCH PROFILE");
            Monocle.Draw.Rect(LbDividerX, 177.6f, 2f, 884.8f, LbInkFaint * a);

            RenderSpList(a);
            RenderSpRightColumn(a);
        }

        /// <summary>
        /// Pop-ups and overlays are checked in the same order Update gives them input, and each one
        /// replaces the whole left column while open.
        /// </summary>
        private void RenderSpList(float a)
        {
            float x = 192f;
            float y = 270f;

            if (_blocked.IsOpen)
            {
                _blocked.Render(a, x, y, LbDividerX - x - 64f);
                return;
            }
            if (_avatarView.IsOpen)
            {
                _avatarView.Render(a, x, y, LbDividerX - x - 64f);
                return;
            }
            if (_achievementView.IsOpen)
            {
                _achievementView.Render(a, x, y, LbDividerX - x - 64f);
                return;
            }
            if (_mapPoolView.IsOpen)
            {
                _mapPoolView.Render(a, x, y, LbDividerX - x - 64f);
                return;
            }
            if (_spDetail != null || _spDetailLoading)
            {
                RenderSpMatchDetail(a, x, y);
                return;
            }
            if (LobbyOverlay.IsOpen)
            {
                LobbyOverlay.Render(a);
                return;
            }
            if (_spTab == SpTab.SavedReplays)
            {
                // Checked before the profile/connection placeholders: a locally saved replay is on
                // disk, and its list answers whether or not there's a server to load anything from.
                RenderSpSavedReplays(a, x, y);
                return;
            }
            if (_spProfileLoading || _spProfile == null)
            {
                // Offline always wins. On your own page "Loading..." shows even before a request,
                // while a search page with nothing loaded prompts for a search.
                ActiveFont.Draw(
                    !ClientConnected ? "Not connected to the server."
                                 : (_spProfileLoading || _isMine) ? "Loading..."
                                 : "Search for a player, or select from the Leaderboard.",
                    new Vector2(x, y), Vector2.Zero, Vector2.One * 0.56f * LbScale, LbInkFaint * a);
                return;
            }

            // Stats has no content of its own and falls to the default placeholder.
            switch (_spTab)
            {
                case SpTab.General: RenderSpGeneral(a, x, y); break;
                case SpTab.Matches: RenderSpMatches(a, x, y); break;
                case SpTab.SavedReplays: RenderSpSavedReplays(a, x, y); break;
                case SpTab.Achievements: RenderSpAchievements(a, x, y); break;
                default:
                    ActiveFont.Draw("Coming soon.", new Vector2(x, y),
                        Vector2.Zero, Vector2.One * 0.56f * LbScale, LbInkFaint * a);
                    break;
            }
        }

        // 3+ losses running mirrors StreakThreshold
        private static bool OnLosingStreak(S2C_ProfileDataPayload p) => p.CurrentStreak <= -StreakThreshold;

        /// <summary>
        /// Drawn at row-time scale under the rank line of the GENERAL tab.
        /// </summary>
        private void RenderStreaks(S2C_ProfileDataPayload p, float x, float y, float a)
        {
            // The current streak shows only once it reaches three wins.
            
            float scale = RowTimeScale;

            // The current streak is added only when CurrentStreak is above 2; a losing streak is
            // negative, so it never shows here.
            string text = p.CurrentStreak > 2 ? $"Best streak: {p.BestStreak}   |   Current streak: {p.CurrentStreak}"
                : $"Best streak: {p.BestStreak}";
            ActiveFont.Draw(text, new Vector2(x, y), Vector2.Zero, Vector2.One * scale,
                LbInkSoft * a);
        }

        /// <summary>
        /// Drawing also registers hit areas (avatar, edit action, map pool, rows), so the cursor
        /// can only click what was actually drawn on the last frame. The portrait box is
        /// highlighted either by keyboard focus in the List zone or by mouse hover.
        /// </summary>
        private void RenderSpGeneral(float a, float x, float y)
        {
            var p = _spProfile;
            string divText = RankIcon.Label(p.Tier, p.SubTier);
            string rankStr = p.Rank != null ? $"#{p.Rank}" : "#???";

            // The picture up one side, the profile's details down the other.
            const float avatarSize = 200f;
            Rectangle avatarBounds = new Rectangle((int)x, (int)y, (int)avatarSize, (int)avatarSize);
            JournalCursor.AddPage(avatarBounds, JournalCursor.Kind.SpAvatar, 0);
            bool avatarHovered = (_avatarFocused && _spZone == SpZone.List)
                                 || JournalCursor.HoverPage(avatarBounds);
            _portrait.Render(x, y, avatarSize,
                avatarHovered ? DetailFocusNav.HighlightColor * 0.35f : LbInk * 0.12f, a);

            float col2X = x + avatarSize + 28;
            float py = y;
            const float nameUiScale = 0.62f;
            float userX = col2X;

            // The leaderboard position shows only once the player has one.
            if (p.Rank != null)
            {
                ActiveFont.Draw(rankStr, new Vector2(col2X, py), Vector2.Zero,
                    Vector2.One * nameUiScale * LbScale, LbInkSoft * a);
                // The name is shifted right by the rank text and a trailing space, so it follows
                // the rank on the same line.
                userX += ActiveFont.Measure($"{rankStr} ").X * nameUiScale;
            }

            // The flag drawer returns how far it advanced, and the username moves right by that
            // much.
            userX += CountryFlag.RenderBeforeText(p.Country, userX, py, nameUiScale, a);
            

            ActiveFont.Draw(p.Username, new Vector2(userX, py), Vector2.Zero, Vector2.One * nameUiScale * LbScale, LbInk * a);
            if (!String.IsNullOrEmpty(p.Pronouns))
            {
                const float pronounScale = 0.36f;
                float usernameW = ActiveFont.Measure(p.Username).X * nameUiScale;
                // Pronouns sit 20 pixels after the name and are moved down by half the difference
                // in line height between the two scales, which centres the smaller text on the
                // name line.
                ActiveFont.Draw(p.Pronouns,new Vector2(userX + usernameW + 20, py + ActiveFont.LineHeight * (nameUiScale - pronounScale) / 2f),
                         Vector2.Zero, Vector2.One * pronounScale * LbScale, LbInkFaint * a);
            }
            
            py += 52;

            float divScale = 0.52f;
            float divIconTop = py + ActiveFont.LineHeight * divScale / 2f;
            float iconWidth = RankIcon.RenderFromLeftSharp(p.Tier, p.SubTier, col2X, divIconTop,
                RankIconScale, a);
            float divX = col2X + iconWidth + RankIconTextGap;
            ActiveFont.Draw(divText, new Vector2(divX, py), Vector2.Zero, Vector2.One * divScale * LbScale,
                TierColor(p.Tier) * a);

            // Elo and peak elo are left out while placement matches remain.
            if (p.PlacementMatchesRemaining == 0)
            {
                ActiveFont.Draw($" ({MatchHud.RankText(p.Elo)} elo)  ·  {MatchHud.RankText(p.SeasonPeakElo)} peak elo",
                    new Vector2(divX + ActiveFont.Measure(divText).X * divScale, py),
                    Vector2.Zero, Vector2.One * divScale * LbScale,
                    LbInkSoft * a);
            }

            py += 52;
            RenderStreaks(p, col2X, py, a);

            py += 38;
            ActiveFont.Draw($"Record: {p.Wins}W - {p.Losses}L - {p.Draws}D   ({p.WinRate * 100f:0}%)",
                new Vector2(col2X, py), Vector2.Zero, Vector2.One * RowTimeScale * LbScale,
                LbInkSoft * a);

            py += 38;

            if (p.HeadToHead != null)
            {
                var h2h = p.HeadToHead;
                ActiveFont.Draw($"Vs you: {h2h.Losses}W - {h2h.Wins}L - {h2h.Draws}D",
                    new Vector2(col2X, py), Vector2.Zero, Vector2.One * RowTimeScale * LbScale,
                    LbInkSoft * a);
                py += 38;
            }

            // One action row under both columns; "Map pool (M)" sits beside REPORT / Edit profile.
            
            y = Math.Max(y + avatarSize, py) + 6f;
            // The confirmation shows only for other players' profiles, and only while the timer
            // set by ShowReportConfirm is still running.
            bool reportConfirming = !SpViewingOwnProfile && _spReportConfirmTimer > 0f;
            string actionText = SpViewingOwnProfile ? "Edit profile (E)"
                : reportConfirming ? "Reported."
                : "Report player (R)";
            const float actionScale = RowDateScale;
            bool actionHovered = false;
            // Only the edit action gets a click area; reporting is reached through the R key.
            if (SpViewingOwnProfile)
            {
                Vector2 aSize = ActiveFont.Measure(actionText) * actionScale;
                Rectangle aBounds = new Rectangle((int)x, (int)y, (int)aSize.X, (int)aSize.Y);
                JournalCursor.AddPage(aBounds, JournalCursor.Kind.SpEditProfile, 0);
                actionHovered = JournalCursor.HoverPage(aBounds);
            }
            ActiveFont.Draw(actionText, new Vector2(x, y), Vector2.Zero, Vector2.One * actionScale * LbScale,
                            (reportConfirming ? SpWinColor
                             : actionHovered ? DetailFocusNav.HighlightColor : LbInkFaint) * a);

            // The map pool action is placed after the action text plus a 60-pixel gap, both
            // scaled, so it follows whichever action text is showing.
            float poolX = x + (ActiveFont.Measure(actionText).X + 60f) * actionScale;
            Vector2 poolSize = ActiveFont.Measure("Map pool (M)") * actionScale;
            Rectangle poolBounds = new Rectangle((int)poolX, (int)y, (int)poolSize.X, (int)poolSize.Y);
            JournalCursor.AddPage(poolBounds, JournalCursor.Kind.SpMapPool, 0);
            ActiveFont.Draw("Map pool (M)", new Vector2(poolX, y), Vector2.Zero, Vector2.One * actionScale * LbScale,
                (JournalCursor.HoverPage(poolBounds) ? DetailFocusNav.HighlightColor : LbInkFaint) * a);
            py = y + 34f;

            py += 20f;

            ActiveFont.Draw("RECENT MATCHES",
                new Vector2(x, py), Vector2.Zero, Vector2.One * 0.38f * LbScale,
                LbInkFaint * a);
            py += 42f;
            RenderSpMatchRows(a, x, py, p.RecentMatches, _spGeneralSelected);
        }

        /// <summary>
        /// Matches ∪ lobbies, newest first. The server sorts each list on its own, so any one page
        /// of either list has a boundary cutting through the other kind — merging here keeps the
        /// two in date order.
        /// </summary>
        private List<HistoryRow> BuildMergedHistoryRows()
        {
            // Lobby dates are parsed from ISO text to Unix milliseconds to compare with match
            // dates. Rows are sorted newest first, and a missing or unparsable date counts as 0,
            // so those rows sink to the bottom.
            var rows = new List<HistoryRow>(_spMatches.Count + _spLobbies.Count);
            foreach (var m in _spMatches)
                rows.Add(new HistoryRow(IsLobby: false, Date: m.CompletedAt, Match: m, Lobby: null));
            foreach (var l in _spLobbies)
                rows.Add(new HistoryRow(IsLobby: true,
                    Date: IsoTime.Parse(l.CompletedAt)?.ToUnixTimeMilliseconds(), Match: null, Lobby: l));
            rows.Sort((a, b) => (b.Date ?? 0).CompareTo(a.Date ?? 0));
            return rows;
        }

        /// <summary>
        /// Exactly one of Match and Lobby is set, and IsLobby says which one.
        /// </summary>
        private readonly record struct HistoryRow(
            bool IsLobby,
            long? Date,
            ProfileMatchSummary Match,
            PlayerLobbySummary Lobby);

        /// <summary>Ordinal rank of a 1-based placement, "1st"/"2nd"/… with the teen exception.</summary>
        private static string Ordinal(int n)
        {
            // Example: 21 → "21st", 102 → "102nd", 13 → "13th", 112 → "112th"; 11 through 13 in
            // the last two digits always take "th".
            int lastTwoDigits = n % 100;
            if (lastTwoDigits >= 11 && lastTwoDigits <= 13) return $"{n}th";
            return (n % 10) switch
            {
                1 => $"{n}st",
                2 => $"{n}nd",
                3 => $"{n}rd",
                _ => $"{n}th",
            };
        }

        private void RenderSpMatches(float a, float x, float y)
        {
            var rows = BuildMergedHistoryRows();
            // An empty list reads "Loading..." while either history request is outstanding and "No
            // matches yet." once both have answered.
            if (rows.Count == 0)
            {
                bool anyLoading = _spMatchesLoading || _spLobbiesLoading;
                ActiveFont.Draw(anyLoading ? "Loading..." : "No matches yet.",
                    new Vector2(x, y), Vector2.Zero, Vector2.One * 0.56f * LbScale, LbInkFaint * a);
                return;
            }
            RenderHistoryRows(a, x, y, rows, _spMatchesSelected);
        }

        private void RenderHistoryRows(float a, float x, float y,
            IReadOnlyList<HistoryRow> rows, int selected)
        {
            const float rowH = 50f;
            const float rightLimit = 1022f;
            // Rows are windowed around the selection. Example: y = 270 gives (1022 - 270) / 50 =
            // 15 visible rows. With selection 20 of 40, start = min(20 - 7, 40 - 15) = 13, so rows
            // 13 to 27 are shown. With fewer rows than fit, start clamps to 0.
            int visible = Math.Max(1, (int)((rightLimit - y) / rowH));
            int start = Math.Max(0, Math.Min(selected - visible / 2, rows.Count - visible));
            for (int i = start; i < Math.Min(start + visible, rows.Count); i++)
            {
                var h = rows[i];
                // The highlight is drawn only while the list actually has focus and no detail or
                // lobby overlay covers it.
                bool isSelected = i == selected
                                  && _spZone == SpZone.List
                                  && _spDetail == null
                                  && !LobbyOverlay.IsOpen;
                float selScale = SelScale(isSelected);
                DrawSpRowBackground(x, y, rowH, a, isSelected, i, start);

                if (h.IsLobby)
                {
                    var l = h.Lobby;
                    // Lobby rows: a "P" mark stands in for the W/L column, and a points race shows
                    // its points where a match shows its time.
                    ActiveFont.Draw("P", new Vector2(x, y), Vector2.Zero,
                        Vector2.One * RowNameScale * LbScale * selScale, LbInkSoft * a);
                    // Head-to-head and solo races show their type; any other race type shows the
                    // placement out of the participant count, or "DNF" when there is no placement.
                    string placementText = l.RaceType switch
                    {
                        "head_to_head" => "Head to Head",
                        "solo" => "Solo",
                        _ => l.Placement is int p ? $"{Ordinal(p)} of {l.ParticipantCount}" : "DNF",
                    };
                    string prefix = l.Status == "void" ? "Private (VOID) - " : "Private - ";
                    ActiveFont.Draw(
                        prefix + placementText,
                        new Vector2(x + 46f, y), Vector2.Zero, Vector2.One * 0.38f * LbScale * selScale,
                        LbInk * a);
                    // Only points races show points, in the column where matches show a time;
                    // missing points read as 0.
                    if (l.RaceType == "points")
                    {
                        ActiveFont.Draw($"{l.Points ?? 0} pts", new Vector2(x + 560, y), Vector2.Zero,
                            Vector2.One * RowDateScale * LbScale * selScale, LbInkSoft * a);
                    }

                    string ldateStr = IsoTime.Parse(l.CompletedAt)?.LocalDateTime.ToString("MM/dd  HH:mm") ?? "-";
                    ActiveFont.Draw(ldateStr, new Vector2(x + 800, y), Vector2.Zero,
                        Vector2.One * 0.32f * LbScale * selScale, LbInkFaint * a);
                }
                else
                {
                    var m = h.Match;
                    // Any result other than win, loss or void is drawn as "D".
                    string letter = m.Result switch { "win" => "W", "loss" => "L", "void" => "V", _ => "D" };
                    Color resultColor = m.Result switch
                    {
                        "win" => SpWinColor,
                        "loss" => new Color(0.60f, 0.20f, 0.15f),
                        _ => LbInkSoft
                    };
                    ActiveFont.Draw(letter, new Vector2(x, y), Vector2.Zero,
                        Vector2.One * RowNameScale * LbScale * selScale, resultColor * a);
                    ActiveFont.Draw(m.Forfeit ? $"vs {m.OpponentUsername} (forfeit)" : $"vs {m.OpponentUsername}",
                        new Vector2(x + 46, y), Vector2.Zero, Vector2.One * RowNameScale * LbScale * selScale, LbInk * a);
                    
                    ActiveFont.Draw(
                        TimeFormat.Run(m.YourTimeMs),
                        new Vector2(x + 560, y), Vector2.Zero,
                        Vector2.One * RowTimeScale * LbScale * selScale, LbInkSoft * a);
                    ActiveFont.Draw(
                        m.CompletedAt != null
                            ? DateTimeOffset.FromUnixTimeMilliseconds(m.CompletedAt.Value)
                                   .LocalDateTime
                                   .ToString("MM/dd  HH:mm")
                            : "-",
                        new Vector2(x + 800, y), Vector2.Zero,
                        Vector2.One * RowDateScale * LbScale * selScale, LbInkFaint * a);
                }
                y += rowH;
            }
        }

        /// <summary>
        /// Empty at the folder list; inside a folder it is that folder's entries from the local
        /// index.
        /// </summary>
        private IReadOnlyList<LocalReplayEntry> SavedEntries =>
            _savedFolder == null ? Array.Empty<LocalReplayEntry>() : LocalReplayIndex.Get(_savedFolder);

        /// <summary>
        /// Selection and BACK focus start fresh for the new folder, and the index is invalidated so
        /// the entries shown are freshly listed.
        /// </summary>
        private void OpenSavedFolder(int index)
        {
            _savedFolder = SavedFolders[index];
            _savedBackFocused = false;
            _spReplaysSelected = 0;
            LocalReplayIndex.Invalidate();
            Audio.Play("event:/ui/main/button_select");
        }

        private void CloseSavedFolder()
        {
            _savedFolder = null;
            _savedBackFocused = false;
            _spReplaysSelected = 0;
        }

        /// <summary>
        /// Hands a local file straight to playback; nothing here waits on the network, which is the
        /// whole point of saving a copy. A file that no longer loads gets a sound, not a crash.
        /// </summary>
        private void ActivateSavedRow()
        {
            // At the folder list the selection picks a folder. Inside a folder, the selected
            // entry's file is loaded and checked for compatibility before playback is asked for. A
            // file that won't load, or can't be played, stops here with an invalid sound; the
            // latter also opens the blocked view with the reasons.
            if (_savedFolder == null)
            {
                if (_spReplaysSelected >= 0 && _spReplaysSelected < SavedFolders.Length)
                    OpenSavedFolder(_spReplaysSelected);
                return;
            }
            var entries = SavedEntries;
            if (_spReplaysSelected < 0 || _spReplaysSelected >= entries.Count)
                return;
            string path = entries[_spReplaysSelected].Path;
            ReplayFile file = LocalReplayIndex.Load(path);
            if (file == null)
            {
                Audio.Play("event:/ui/main/button_invalid");
                return;
            }
            var verdict = ReplayCompatibility.Check(file);
            if (!verdict.CanPlay)
            {
                // Said before taking the picker instead of failing silently on the far side of it.
                Audio.Play("event:/ui/main/button_invalid");
                _blocked.Open(verdict.Reasons(), verdict.Missing);
                return;
            }
            Audio.Play("event:/ui/main/button_select");
            // A version mismatch still plays, but only after a warning is set for the player to
            // show; otherwise any earlier warning is cleared.
            ReplayPlayer.PendingWarning = verdict.VersionMismatch.Count > 0
                ? "Version mismatch - parts of this replay may not play back correctly"
                : null;
            ReplayManager.WatchLocalFile(file, path);
        }

        private void RenderSpSavedReplays(float a, float x, float y)
        {
            if (_savedFolder == null)
            {
                RenderSavedFolders(a, x, y);
                return;
            }
            RenderSavedList(a, x, y);
        }

        private void DrawSavedBack(float a, float x, float y)
        {
            JournalBase.DrawBack(x, y, a, _savedBackFocused && _spZone == SpZone.List, JournalCursor.Kind.SpBack);
        }

        /// <summary>
        /// Each folder row shows its name, its saved count right-aligned at the row's end and the
        /// blurb under the name; the count is read from the local index every frame.
        /// </summary>
        private void RenderSavedFolders(float a, float x, float y)
        {
            const float rowH = 64f;
            for (int i = 0; i < SavedFolders.Length; i++)
            {
                bool isSelected = i == _spReplaysSelected && _spZone == SpZone.List;
                float selScale = SelScale(isSelected);
                DrawSpRowBackground(x, y, rowH, a, isSelected, i, 0);
                ActiveFont.Draw(SavedFolders[i], new Vector2(x, y), Vector2.Zero,
                    Vector2.One * 0.46f * LbScale * selScale, LbInk * a);
                // The count sits at the row's right end, the blurb under the name.
                ActiveFont.Draw($"{LocalReplayIndex.Count(SavedFolders[i])} saved",
                    new Vector2(x + 1111.5f - 10f, y), new Vector2(1f, 0f),
                    Vector2.One * AchievementNameScale * LbScale, LbInkFaint * a);
                ActiveFont.Draw(SavedFolderBlurbs[i], new Vector2(x, y + 30f),
                    Vector2.Zero, Vector2.One * 0.30f * LbScale, LbInkFaint * a);
                y += rowH;
            }
        }

        /// <summary>
        /// The BACK row takes the first 44 pixels, so the visible row count is worked out after
        /// that offset, with the same selection-centred window as the history list.
        /// </summary>
        private void RenderSavedList(float a, float x, float y)
        {
            var entries = SavedEntries;

            DrawSavedBack(a, x, y);
            y += 44f;

            if (entries.Count == 0)
            {
                ActiveFont.Draw("Nothing saved here yet!",
                    new Vector2(x, y), Vector2.Zero, Vector2.One * 0.5f * LbScale, LbInkFaint * a);
                return;
            }

            float rowH = 50f;
            const float rightLimit = 1022f;
            int visible = Math.Max(1, (int)((rightLimit - y) / rowH));
            int start = Math.Max(0, Math.Min(_spReplaysSelected - visible / 2, entries.Count - visible));

            for (int i = start; i < Math.Min(start + visible, entries.Count); i++)
            {
                var e = entries[i];
                bool isSelected = i == _spReplaysSelected && _spZone == SpZone.List;
                float selScale = SelScale(isSelected);
                DrawSpRowBackground(x, y, rowH, a, isSelected, i, start);
                ActiveFont.Draw(
                    string.IsNullOrEmpty(e.Opponent) ? e.PlayerName : $"{e.PlayerName} vs {e.Opponent}",
                    new Vector2(x, y), Vector2.Zero, Vector2.One * RowNameScale * LbScale * selScale, LbInk * a);
                // Total time is stored in seconds and formatted as milliseconds; runs that weren't
                // completed are drawn fainter.
                ActiveFont.Draw(
                    TimeFormat.Run((long)(e.TotalTimeSeconds * 1000f)),
                    new Vector2(x + 560, y), Vector2.Zero,
                    Vector2.One * RowTimeScale * LbScale * selScale,
                    (e.Completed ? LbInkSoft : LbInkFaint) * a);
                ActiveFont.Draw(DateTimeOffset.FromUnixTimeSeconds(e.RecordedAtUnix).LocalDateTime
                                             .ToString("MM/dd  HH:mm"),
                    new Vector2(x + 800, y), Vector2.Zero,
                    Vector2.One * RowDateScale * LbScale * selScale, LbInkFaint * a);
                y += rowH;
            }
        }

        /// <summary>
        /// Used for the GENERAL tab's recent matches. No row is highlighted while the portrait has
        /// focus, since then the portrait is what's selected.
        /// </summary>
        private void RenderSpMatchRows(float a, float x, float y,
            IReadOnlyList<ProfileMatchSummary> rows, int selected)
        {
            const float rowH = 50f;
            const float rightLimit = 1022f;
            int visible = Math.Max(1, (int)((rightLimit - y) / rowH));
            int start = Math.Max(0, Math.Min(selected - visible / 2, rows.Count - visible));
            for (int i = start; i < Math.Min(start + visible, rows.Count); i++)
            {
                var m = rows[i];
                bool isSelected = i == selected
                                  && _spZone == SpZone.List
                                  && _spDetail == null
                                  && !_avatarFocused;
                float selScale = SelScale(isSelected);
                DrawSpRowBackground(x, y, rowH, a, isSelected, i, start);
                string letter = m.Result switch { "win" => "W", "loss" => "L", "void" => "V", _ => "D" };
                Color resultColor = m.Result switch
                {
                    "win" => new Color(0.15f, 0.50f, 0.25f),
                    "loss" => new Color(0.60f, 0.20f, 0.15f),
                    _ => LbInkSoft
                };
                ActiveFont.Draw(letter, new Vector2(x, y), Vector2.Zero,
                    Vector2.One * RowNameScale * LbScale * selScale, resultColor * a);
                ActiveFont.Draw(m.Forfeit ? $"vs {m.OpponentUsername} (forfeit)" : $"vs {m.OpponentUsername}",
                    new Vector2(x + 46, y), Vector2.Zero, Vector2.One * RowNameScale * LbScale * selScale, LbInk * a);
                ActiveFont.Draw(TimeFormat.Run(m.YourTimeMs), new Vector2(x + 560, y), Vector2.Zero,
                    Vector2.One * RowTimeScale * LbScale * selScale, LbInkSoft * a);
                ActiveFont.Draw(
                    m.CompletedAt != null
                        ? DateTimeOffset.FromUnixTimeMilliseconds(m.CompletedAt.Value).LocalDateTime
                            .ToString("MM/dd  HH:mm")
                        : "-",
                    new Vector2(x + 800, y), Vector2.Zero,
                    Vector2.One * RowDateScale * LbScale * selScale, LbInkFaint * a);

                y += rowH;
            }
        }

        // The achievements tab — icon and name per cell, no hover text, no subtitles
        static int AchievementColumns => Math.Max(1, 5);

        /// <summary>
        /// Rows are windowed around the selected cell's row. Example: y = 270 gives (1022 - 270) /
        /// 150 = 5 visible rows; 23 achievements over 5 columns make 5 rows, so startRow clamps to
        /// 0 and everything shows. Only cells in the visible rows are drawn.
        /// </summary>
        private void RenderSpAchievements(float a, float x, float y)
        {
            string[] achievements = _spProfile.Achievements;
            if (achievements.Length == 0)
            {
                ActiveFont.Draw(Dialog.Clean("RANKED_ACHIEVEMENTS_EMPTY"),
                    new Vector2(x, y), Vector2.Zero, Vector2.One * 0.56f * LbScale, LbInkFaint * a);
                return;
            }

            int columns = AchievementColumns;
            const float rightLimit = 1022f;
            int visibleRows = Math.Max(1, (int)((rightLimit - y) / AchievementCellH));
            int totalRows = (achievements.Length + columns - 1) / columns;
            int startRow = Math.Max(0, Math.Min(
                (_spAchievementsSelected / columns) - visibleRows / 2, totalRows - visibleRows));

            // Only the rows in view are laid out.
            Vector2 CellPos(int s) => new(x + s % columns * AchievementCellW,
                y + (s / columns - startRow) * AchievementCellH);

            // 202x142 tiles on a 210x150 pitch, each with its name underneath.
            int first = startRow * columns;
            int last = Math.Min(first + visibleRows * columns, achievements.Length);
            // First pass: backgrounds, which also register each cell as an SpRow click target
            // under its achievement index, and names. Icons follow in a second pass, so they land
            // on top of the tiles.
            for (int s = first; s < last; s++)
            {
                Vector2 at = CellPos(s);
                bool isSelected = s == _spAchievementsSelected && _spZone == SpZone.List;
                JournalRow.DrawBackground(new Rectangle((int)at.X, (int)at.Y, 202, (int)AchievementCellH - 8),
                    a, isSelected, false, JournalCursor.Kind.SpRow, s);

                // The name shrinks to fit its cell, down to a floor.
                string name = Achievements.Name(achievements[s], AchievementCount(achievements[s]));
                // The scale fits the name into 64.6 units of width, clamped between the floor and
                // the normal scale. Example: a measured width of 1000 gives 64.6 / 340 ≈ 0.19 →
                // raised to 0.24; a width of 100 gives 1.9 → capped at 0.34.
                float scale = Math.Max(AchievementNameMinScale, Math.Min(AchievementNameScale,
                    64.6f / (ActiveFont.Measure(name).X * AchievementNameScale)));
                ActiveFont.Draw(name,
                    new Vector2(at.X + 101, at.Y + AchievementCellH - 44),
                    new Vector2(0.5f, 0f), Vector2.One * scale * SelScale(isSelected), LbInk * a);
            }

            for (int s = first; s < last; s++)
            {
                Vector2 at = CellPos(s);
                var icon = Achievements.Icon(achievements[s]);
                // Each icon is centred horizontally in its tile and placed 14 pixels below the
                // tile's top, measured from its scaled height.
                var center = new Vector2(at.X + 101, at.Y + 14f + icon.Height * AchievementIconScale / 2f);
                JournalBase.DrawSharpCentered(icon, center, AchievementIconScale, Color.White * a);
            }
        }

        /// <summary>
        /// The header shows keyboard focus only while the List zone is active, and the download
        /// label replaces the normal one while a download runs. Splits are scrolled through the
        /// nav's ClampScrollForRender, and the visible row count is written back for the next
        /// UpdateSpDetailNav.
        /// </summary>
        private void RenderSpMatchDetail(float a, float x, float y)
        {
            if (_spDetailLoading || _spDetail == null)
            {
                ActiveFont.Draw("Loading...", new Vector2(x, y),
                    Vector2.Zero, Vector2.One * 0.56f * LbScale, LbInkFaint * a);
                return;
            }

            var d = _spDetail;
            bool detailZone = _spZone == SpZone.List;
            bool canOfferDownload = SpCanDoDownload();

            float rightX = x + 1111.5f - 12f;
            float lX = x;
            float midX = x + 555.75f;

            DetailFocusNav.DrawHeader(
                x, y, rightX, a,
                detailZone ? _spDetailNav.Current : DetailFocusNav.Focus.List,
                d.Player1HasReplay || d.Player2HasReplay, canOfferDownload,
                _download.InProgress ? "Downloading..." : null);
            if (_download.ActiveMessage is string downloadMsg)
            {
                ActiveFont.Draw(downloadMsg, new Vector2(rightX, y + 34f),
                    new Vector2(1f, 0f), Vector2.One * 0.32f * LbScale, LbInkSoft * a);
            }
            y += 54f;

            string dateStr = d.CompletedAt != null
                ? DateTimeOffset.FromUnixTimeMilliseconds(d.CompletedAt.Value)
                       .LocalDateTime
                       .ToString("MMM d, yyyy  HH:mm")
                : "-";

            // When neither id matches the winner, both names keep the normal ink.
            bool p1Won = d.WinnerId == d.Player1.PlayerId;
            bool p2Won = d.WinnerId == d.Player2.PlayerId;

            DetailFocusNav.DrawPlayerName(d.Player1.Username, new Vector2(lX, y), Vector2.Zero,
                RowNameScale, p1Won ? SpWinColor : LbInk, _spDetailNav.Current == DetailFocusNav.Focus.PlayerLeft,
                0, a);
            ActiveFont.Draw(dateStr, new Vector2(midX, y), new Vector2(0.5f, 0f),
                Vector2.One * 0.30f * LbScale, LbInkFaint * a);
            DetailFocusNav.DrawPlayerName(d.Player2.Username, new Vector2(rightX, y), new Vector2(1f, 0f),
                RowNameScale, p2Won ? SpWinColor : LbInk, _spDetailNav.Current == DetailFocusNav.Focus.PlayerRight,
                1, a);
            y += 40f;

            ActiveFont.Draw(d.MapCode ?? "CR-????????", new Vector2(midX, y), new Vector2(0.5f, 0f),
                Vector2.One * 0.28f * LbScale, LbInkFaint * a);
            y += 30f;
            ActiveFont.Draw(FormatSpEloLine(d.Player1),
                new Vector2(lX, y), Vector2.Zero, Vector2.One * 0.32f * LbScale, LbInkSoft * a);
            ActiveFont.Draw(FormatSpEloLine(d.Player2),
                new Vector2(rightX, y), new Vector2(1f, 0f), Vector2.One * 0.32f * LbScale, LbInkSoft * a);
            y += 38f;
            
            Draw.Rect(x, y, 1111.5f, 1, LbInkFaint * a);
            y += 14f;

            const float splitRowH = 40f;
            const float splitRightLimit = 1022f;
            int visible = Math.Max(1, (int)((splitRightLimit - y) / splitRowH));
            // The nav clamps its scroll to the row count and the rows that fit, and returns the
            // first row to draw.
            int splitStart = _spDetailNav.ClampScrollForRender(d.Rooms.Length, visible);
            _spSplitVisRows = visible;

            for (int i = splitStart; i < Math.Min(splitStart + visible, d.Rooms.Length); i++)
            {
                var room = d.Rooms[i];
                // Each split row's times and their colours come from SplitCells, comparing the two
                // players' times for that room.
                var (t1, t2, c1, c2) = SplitCells(room.Player1TimeMs, room.Player2TimeMs, LbInkSoft, null);

                bool rowSelected = _spDetailNav.IsRowSelected(i);
                if (rowSelected)
                {
                    Draw.Rect(x - 6, y - 2, 1117.5f, splitRowH - 2,
                        new Color(0.85f, 0.65f, 0.1f) * 0.18f * a);
                }
                else if ((i - splitStart) % 2 == 1)
                {
                    Draw.Rect(x - 6, y - 2, 1117.5f, splitRowH - 2,
                        Color.Black * 0.08f * a);
                }
                ActiveFont.Draw(t1, new Vector2(lX, y), Vector2.Zero,
                    Vector2.One * RowDateScale * LbScale, c1 * a);
                
                Color roomColor = rowSelected ? new Color(0.85f, 0.65f, 0.1f) : LbInkFaint;
                // Skipped rooms are dimmed further, whether selected or not.
                if (room.Skipped)
                    roomColor = LbInkFaint * 0.5f;
                // Only the selected row's room name scrolls as a marquee, with the full
                // "(skipped)" label; other rows show a short "*".
                if (rowSelected)
                    DrawMarqueeRoomName(MapNames.RoomName(room.Room) + (room.Skipped ? "  (skipped)" : ""),
                        midX, y, 0.32f, roomColor, a);
                else
                    ActiveFont.Draw(MapNames.RoomName(room.Room) + (room.Skipped ? " *" : ""),
                        new Vector2(midX, y), new Vector2(0.5f, 0f),
                        Vector2.One * 0.32f * LbScale, roomColor * a);
                ActiveFont.Draw(t2, new Vector2(rightX, y), new Vector2(1f, 0f),
                    Vector2.One * RowDateScale * LbScale, c2 * a);
                y += splitRowH;
            }
        }

        /// <summary>
        /// Example: before 1200 and after 1185 gives "1200 -&gt; 1185  (-15)"; a gain or no change
        /// gets a "+" ("+0"). With only one of the two values that number alone is shown, and with
        /// neither, "???".
        /// </summary>
        private static string FormatSpEloLine(MatchDetailPlayer p)
        {
            if (p.EloBefore is int before && p.EloAfter is int after)
                return $"{before} -> {after}  ({(after - before >= 0 ? "+" : "")}{after - before})";
            if (p.EloBefore is int beforeOnly)
                return $"{beforeOnly}";
            return p.EloAfter is int only ? $"{only}" : "???";
        }

        /// <summary>
        /// Null hides the footer hint. No hint is shown while a detail or lobby overlay is up or
        /// before a profile loads; the saved-replays text depends on which folder is open.
        /// </summary>
        internal string FooterHint
        {
            get
            {
                if (_spDetail != null || _spDetailLoading || LobbyOverlay.IsOpen)
                    return null;
                if (_spProfile == null)
                    return null;
                return _spTab switch
                {
                    SpTab.General
                        => _spProfile.RecentMatches.Length > 0 ? "Select a match to view details" : null,
                    SpTab.Matches
                        => BuildMergedHistoryRows().Count > 0 ? "Select a match or lobby to view details" : null,
                    SpTab.SavedReplays
                        => _savedFolder switch
                        {
                            null => "Downloaded replays appear here",
                            "My Replays" => "Replays from matches and lobbies you played in",
                            _ => "Replays you downloaded from other players",
                        },
                    _ => null,
                };
            }
        }

        /// <summary>
        /// Stripes alternate by position within the visible window, not by list index, so the
        /// pattern stays put while the list scrolls. The background also registers the row as an
        /// SpRow click target with its list index.
        /// </summary>
        private void DrawSpRowBackground(float x, float y, float rowH,
            float a, bool isSelected, int i, int start) =>
            JournalRow.DrawBackground(new Rectangle((int)(x - 10f), (int)(y - 4f), 1121, (int)(rowH - 2f)),
                a, isSelected, (i - start) % 2 == 1, JournalCursor.Kind.SpRow, i);
        /// <summary>
        /// The search box appears only on the search page, which pushes the tabs 96 pixels lower.
        /// Each tab registers a click target whose index matches the order arrays HandleCursor
        /// reads. A tab is highlighted when it has keyboard focus or the mouse is over it, and the
        /// active tab is underlined.
        /// </summary>
        private void RenderSpRightColumn(float a)
        {
            float x = LbSearchX;
            float y = 270f;

            if (!_isMine)
            {
                y = JournalBase.InputBox.DrawLabel("SEARCH", x, y, a);
                JournalBase.InputBox.Draw(x, y, LbSearchW, _spQuery, "Username...",
                    _spZone == SpZone.Search, a, JournalCursor.Kind.SpSearch);
                y += 96f;
            }

            string[] spTabNames = CurrentSpTabNames;
            SpTab[] spTabOrder = CurrentSpTabOrder;
            for (int i = 0; i < spTabNames.Length; i++)
            {
                bool isTab = spTabOrder[i] == _spTab;
                Rectangle hit = new Rectangle((int)(x - 10), (int)(y - 8), (int)(LbSearchW + 10), 50);
                JournalCursor.AddPage(hit, JournalCursor.Kind.SpTab, i);
                bool isSelected = (_spZone == SpZone.Tabs && _spTabFocusIndex == i)
                                  || JournalCursor.HoverPage(hit);
                float selScale = SelScale(isSelected);
                
                if (isSelected)
                    Draw.Rect(x - 10, y - 8, LbSearchW + 10, 50, new Color(0.85f, 0.65f, 0.1f) * 0.2f * a);
                Color tabColor = isTab ? LbInk : LbInkSoft;
                ActiveFont.Draw(spTabNames[i], new Vector2(x, y), Vector2.Zero,
                    Vector2.One * 0.46f * LbScale * selScale, tabColor * a);
                if (isTab)
                {
                    float lineW = ActiveFont.Measure(spTabNames[i]).X * 0.46f * LbScale * selScale;
                    Draw.Rect(x, y + 36, lineW, 2, LbInk * a);
                }
                y += 56f;
            }
        }
    }
}
