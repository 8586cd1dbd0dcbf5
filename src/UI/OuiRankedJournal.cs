using System.Collections;
using Celeste;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.Replay;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

// The Ranked journal is a book of four pages: the cover, the leaderboard, Search Profile and
// My Profile. The shared journal shell pages through them. Closing the book returns to the
// main menu when it was opened from there, and to the Ranked menu otherwise.
public class OuiRankedJournal : Oui {
    // Cover, leaderboard, search profile, my profile.
    private const int PageCount = 4;

    // Leaderboard page geometry, in the same top-left canvas space as the page rect.
    internal const float LbScale = 1f;
    internal const float LbPageW = 1610f;
    internal const float LbPageH = 1000f;
    internal const float LbPageX = 128f;
    internal const float LbPageY = 120f;
    internal const float LbPad = 64f;
    internal const float LbListW = 1111.5f;

    // Clock driving the marquee of long room names.
    internal static float SpMarqueeTime;

    /// <summary>
    /// The pages are static and outlive each journal instance, so their callbacks reach the live
    /// journal only through this field, which the constructor sets.
    /// </summary>
    private static OuiRankedJournal _current;
    /// <summary>
    /// Static, so the open page carries over to a new journal instance. CurrentPage indexes _pages
    /// with it, so it must stay within 0 to PageCount - 1.
    /// </summary>
    private static int _page;
    private static LeaderboardPage _sharedLeaderboard;
    private static SearchProfilePage _sharedSearchProfile;
    private static SearchProfilePage _sharedMyProfile;

    // The journal pages as entries for the shared paging shell.
    private JournalBase.Page[] _pages = System.Array.Empty<JournalBase.Page>();
    /// <summary>
    /// -1 matches no page, so the first Update after construction runs the current page's OnEnter.
    /// </summary>
    private int _lastPage = -1;

    // Deep-link requests: the next Enter applies them and then clears them.
    // A null page keeps the current page.
    public static int? RequestedPage;
    public static string RequestedMatchId;
    public static string RequestedLobbyId;
    public static string RequestedProfilePlayerId;
    public static bool RequestedShowReportConfirm;

    // Whether the pages' handlers are attached to the client and replay events.
    private bool _subscribed;

    private JournalBase.Page CurrentPage => _pages[_page];

    // Builds the four page entries. Each page's CloseInput closes its open search field, and
    // FocusPageTurn moves its focus to the page-turn zone.
    private void BuildPages()
    {
        // The order fixes the page indices: OpenProfile, ShowMatchDetail and ShowLobbyDetail use 2
        // for Search Profile and 3 for My Profile.
        _pages = new[]
        {
            new JournalBase.Page
            {
                // Only the cover handles cancel itself, by closing the book. On other pages,
                // cancel turns back to the cover.
                Title = "Cover", Texture = "cover", HandlesCancel = true,
                Render = RenderCoverPage,
                Update = UpdateCoverPage,
            },
            new JournalBase.Page
            {
                Title = "Leaderboard",
                OnEnter = _leaderboardPage.Refresh,
                Update = _leaderboardPage.Update,
                Render = _leaderboardPage.Render,
                FooterHint = () => _leaderboardPage.FooterHint,
                PageTurnFocused = () => _leaderboardPage.Zone == LeaderboardPage.LbZone.PageTurn,
                CloseInput = () =>
                {
                    if (_leaderboardPage.Zone == LeaderboardPage.LbZone.Search)
                        _leaderboardPage.CloseSearch();
                },
                FocusPageTurn = () => _leaderboardPage.Zone = LeaderboardPage.LbZone.PageTurn,
            },
            ProfilePageEntry("Search Profile", _searchProfilePage, null),
            ProfilePageEntry("My Profile", _myProfilePage, _myProfilePage.EnsureMyProfile),
        };
    }

    private static JournalBase.Page ProfilePageEntry(string title, SearchProfilePage page, System.Action onEnter) => new()
    {
        Title = title, OnEnter = onEnter, Update = page.Update, Render = page.Render,
        FooterHint = () => page.FooterHint,
        PageTurnFocused = () => page.Zone == SearchProfilePage.SpZone.PageTurn,
        CloseInput = () => { if (page.Zone == SearchProfilePage.SpZone.Search) page.CloseSearch(); },
        FocusPageTurn = () => page.Zone = SearchProfilePage.SpZone.PageTurn,
    };

    internal const int ShortRoomMaxChars = 26;
    private float _alpha;
    private bool _canInput;
    private Oui _openedFrom;

    public OuiRankedJournal()
    {
        _current = this;
        // The shared pages are built once per process. BuildPages still runs for every instance,
        // because the cover entry binds this instance's methods.
        if (_sharedLeaderboard == null)
        {
            var paging = new JournalBase.Paging(() => _page, delta =>
            {
                _page += delta;
                // The page-turn sync goes to whichever journal is current, not the one that built
                // the paging.
                _current?.SyncPageTurnZoneOnPageChange();
            }, PageCount);

            _sharedSearchProfile = NewProfilePage(isMine: false, paging);
            _sharedMyProfile = NewProfilePage(isMine: true, paging);
            _sharedLeaderboard = new(
                onOpenProfile: (id, name) => _current?.OpenProfile(id, name),
                paging,
                renderPageShell: (a, title) => _current?.RenderJournalPageShell(a, title)
            );
        }

        BuildPages();
    }

    // A profile page whose profile opens, shell drawing, report and rename route through the
    // journal that is currently alive.
    private static SearchProfilePage NewProfilePage(bool isMine, JournalBase.Paging paging) => new(
        isMine: isMine,
        openProfile: (id, name) => _current?.OpenProfile(id, name),
        paging,
        renderPageShell: (a, title) => _current?.RenderJournalPageShell(a, title),
        gotoReportPlayer: () => _current?.Overworld.Goto<OuiReportPlayer>(),
        gotoUsernamePickerEdit: () => _current?.Overworld.Goto<OuiUsernamePicker>()
    );

    // Your own profile opens on the My Profile page with its list focused, after the search
    // page is reset. Any other player's profile opens on the Search Profile page.
    private void OpenProfile(string playerId, string username)
    {
        // With no match loaded, the comparison is against null, so only a null id takes this
        // branch.
        if (playerId == CelesteRankedModule.Match?.PlayerId)
        {
            _searchProfilePage.ResetSearch();
            _page = 3;
            // Marking page 3 as already entered stops the next Update from running its OnEnter
            // (EnsureMyProfile) after OpenMyProfile.
            _lastPage = 3;
            _myProfilePage.Zone = SearchProfilePage.SpZone.List;
            _myProfilePage.OpenMyProfile();
            return;
        }
        _page = 2;
        _searchProfilePage.OpenProfile(playerId, username);
    }

    // Turns to the profile page that already shows this match detail. If neither page shows
    // it, the detail opens on My Profile.
    private void ShowMatchDetail(string matchId)
    {
        // The search page is checked first, so a detail shown on both pages turns to page 2.
        if (_searchProfilePage.ShowsMatchDetail(matchId)) { _page = 2; return; }
        _page = 3;
        if (!_myProfilePage.ShowsMatchDetail(matchId)) _myProfilePage.OpenMatchDetail(matchId);
    }

    private void ShowLobbyDetail(string lobbyId)
    {
        if (_searchProfilePage.LobbyOverlay.Shows(lobbyId))
        {
            _page = 2;
            return;
        }
        _page = 3;
        if (!_myProfilePage.LobbyOverlay.Shows(lobbyId)) _myProfilePage.LobbyOverlay.Open(lobbyId, null, null);
    }

    private LeaderboardPage _leaderboardPage => _sharedLeaderboard;
    private SearchProfilePage _searchProfilePage => _sharedSearchProfile;
    private SearchProfilePage _myProfilePage => _sharedMyProfile;

    // The split between the leaderboard's list column and its search column.
    internal static float LbDividerX => LbPageX + LbPad + LbListW;
    internal static float LbSearchX => LbDividerX + 40f;
    internal static float LbSearchW => LbPageX + LbPageW - LbPad - LbSearchX;

    // Leaderboard inks from the journal palette, plus the green used for the faster time.
    internal static readonly Color LbInk = JournalBase.Ink;
    internal static readonly Color LbInkSoft = JournalBase.InkSoft;
    internal static readonly Color LbInkFaint = JournalBase.InkFaint;
    internal static readonly Color SpWinColor = new(0.15f, 0.50f, 0.25f);

    // The scale of a row: a focused row is drawn larger.
    internal static float SelScale(bool selected) => selected ? 1.18f : 1f;

    // Draws a room name centred. A name wider than ShortRoomMaxChars 'W's scrolls instead:
    // two copies run one text width plus a gap apart, and characters are clipped to the column.
    internal static void DrawMarqueeRoomName(string text, float centerX, float y, float scale, Color color, float alpha)
    {
        // The column width is 26 'W's at this scale. A name that fits this width is drawn still.
        float maxWidth = ActiveFont.Measure(new string('W', ShortRoomMaxChars)).X * scale;
        float textWidth = ActiveFont.Measure(text).X * scale;
        if (textWidth <= maxWidth)
        {
            ActiveFont.Draw(text, new Vector2(centerX, y), new Vector2(0.5f, 0f), Vector2.One * scale, color * alpha);
            return;
        }
        const float speed = 90f;
        float left = centerX - maxWidth / 2f, right = centerX + maxWidth / 2f;
        float gap = textWidth + 60f;
        // The offset wraps every gap. With textWidth 800, gap is 860, and at 10 s the offset is
        // 900 % 860 = 40. The second copy enters just as the first scrolls out.
        float offset = SpMarqueeTime * speed % gap;
        DrawClippedChars(text, left - offset, y, scale, color, alpha, left, right);
        DrawClippedChars(text, left - offset + gap, y, scale, color, alpha, left, right);
    }

    // Draws each character of the text that lies wholly inside the clip interval.
    internal static void DrawClippedChars(string text, float startX, float y, float scale, Color color, float alpha, float clipLeft, float clipRight)
    {
        float x = startX;
        foreach (char c in text)
        {
            float w = ActiveFont.Measure(c.ToString()).X * scale;
            // Characters that straddle an edge are skipped whole, not cut, so letters appear and
            // vanish at the column edges.
            if (x >= clipLeft && x + w <= clipRight)
                ActiveFont.Draw(c.ToString(), new Vector2(x, y), Vector2.Zero, Vector2.One * scale, color * alpha);
            x += w;
        }
    }

    // Formats both players' times. When both times are known, each cell also shows the delta,
    // and the faster side gets the win colour (SpWinColor by default).
    internal static (string P1, string P2, Color Color1, Color Color2) SplitCells(long? p1Ms, long? p2Ms, Color neutral, Color? win = null)
    {
        string a = TimeFormat.Run(p1Ms), b = TimeFormat.Run(p2Ms);
        // If either time is missing, both cells show the plain time in the neutral colour.
        if (p1Ms is not long m1 || p2Ms is not long m2) return (a, b, neutral, neutral);
        // A negative delta means player 1 was faster. For 61000 against 62500 ms, the delta is
        // -1500 and player 1 gets the win colour. Equal times leave both neutral.
        long delta = m1 - m2;
        var winColor = win ?? SpWinColor;
        return (a + "  " + TimeFormat.Delta(delta),
                TimeFormat.Delta(-delta) + "  " + b,
                delta < 0 ? winColor : neutral, delta > 0 ? winColor : neutral);
    }

    // The colour of a tier. Unknown tiers use the ink.
    internal static Color TierColor(string tier) => tier switch
    {
        "Berry" => Calc.HexToColor("b3261e"),
        "Bronze" => Calc.HexToColor("8a5a3c"),
        "Silver" => Calc.HexToColor("5f6670"),
        "Gold" => Calc.HexToColor("9a7410"),
        "Platinum" => Calc.HexToColor("2a8a96"),
        "Moonberry" => Calc.HexToColor("2f9a48"),
        _ => LbInk,
    };

    private static readonly Rectangle PageRect = new(128, 120, 1610, 960);

    public override IEnumerator Enter(Oui from)
    {
        // Returning from the rename or report screens keeps the original opener, so closing still
        // leads back to the main menu or the Ranked menu.
        if (from is not OuiUsernamePicker && from is not OuiReportPlayer)
            _openedFrom = from;
        if (RequestedPage is int p)
        {
            _page = System.Math.Clamp(p, 0, PageCount - 1);
            RequestedPage = null;
        }
        // Each request is read into a local and cleared at once, so a later Enter does not apply
        // it again.
        string matchId = RequestedMatchId;
        RequestedMatchId = null;
        string lobbyId = RequestedLobbyId;
        RequestedLobbyId = null;
        string profilePlayer = RequestedProfilePlayerId;
        RequestedProfilePlayerId = null;
        bool showReportConfirm = RequestedShowReportConfirm;
        RequestedShowReportConfirm = false;
        // Subscribing comes before the deep links open details, so the pages are attached to
        // client events before those opens run.
        Subscribe();
        // Match, lobby and profile are applied in that order, and each may set _page, so the last
        // one present decides the page shown.
        if (matchId != null) ShowMatchDetail(matchId);
        if (lobbyId != null) ShowLobbyDetail(lobbyId);
        if (profilePlayer != null)
        {
            OpenProfile(profilePlayer, null);
            // The report confirmation appears only with a profile deep link, and always on the
            // Search Profile page.
            if (showReportConfirm) _searchProfilePage.ShowReportConfirm();
        }
        _alpha = 0f;
        // Input stays off for the 0.2 s fade-in.
        _canInput = false;
        Visible = true;
        for (float t = 0f; t < 0.2f; t += Engine.DeltaTime)
        {
            _alpha = t / 0.2f;
            yield return null;
        }
        _alpha = 1f;
        _canInput = true;
    }

    private void CloseToOpener()
    {
        if (_openedFrom is OuiMainMenu)
            Overworld.Goto<OuiMainMenu>();
        else
            Overworld.Goto<OuiRanked>();
    }

    public override IEnumerator Leave(Oui next)
    {
        // Input is cut before cleanup, so no page update runs during the fade-out.
        _canInput = false;
        JournalCursor.Deactivate();
        CloseOpenInputs();
        _searchProfilePage.LobbyOverlay.Close();
        _myProfilePage.LobbyOverlay.Close();
        Unsubscribe();
        for (float t = 0.2f; t > 0f; t -= Engine.DeltaTime)
        {
            _alpha = t / 0.2f;
            yield return null;
        }
        _alpha = 0f;
        Visible = false;
    }

    // Leaving the scene without running Leave still deactivates the cursor, closes inputs and
    // unsubscribes.
    public override void Removed(Scene scene)
    {
        JournalCursor.Deactivate();
        CloseOpenInputs();
        Unsubscribe();
        base.Removed(scene);
    }

    public override void SceneEnd(Scene scene)
    {
        JournalCursor.Deactivate();
        CloseOpenInputs();
        Unsubscribe();
        base.SceneEnd(scene);
    }

    // Closes any search field that is still open on the leaderboard or a profile page.
    private void CloseOpenInputs()
    {
        if (_leaderboardPage.Zone == LeaderboardPage.LbZone.Search)
            _leaderboardPage.CloseSearch();
        foreach (var page in new[] { _searchProfilePage, _myProfilePage })
            if (page.Zone == SearchProfilePage.SpZone.Search) page.CloseSearch();
    }

    // While the journal is entered, the pages' handlers are attached to the client's events and
    // to the replay manager's events.
    private void Subscribe()
    {
        // Enter runs again on every return from rename or report. Without this guard, each handler
        // would be attached twice and would receive every event twice.
        if (_subscribed) return;
        _subscribed = true;
        var client = CelesteRankedModule.Client;
        // Without a client, only the replay events are attached.
        if (client != null)
        {
            client.OnLeaderboardData += _leaderboardPage.OnLeaderboardData;
            foreach (var page in new[] { _searchProfilePage, _myProfilePage })
            {
                client.OnProfileData += page.OnProfileData;
                // OnError goes to both the page and its lobby overlay. Each one filters errors
                // itself.
                client.OnError += page.OnClientError;
                client.OnMatchDetailData += page.OnMatchDetailData;
                client.OnPlayerMatchesData += page.OnPlayerMatchesData;
                client.OnLobbyHistoryData += page.OnLobbyHistoryData;
                client.OnLobbyDetailData += page.LobbyOverlay.OnLobbyDetailData;
                client.OnLobbyStandingsData += page.LobbyOverlay.OnLobbyStandingsData;
                client.OnLobbyMapResultsData += page.LobbyOverlay.OnLobbyMapResultsData;
                client.OnLobbyPlayerModsData += page.LobbyOverlay.OnPlayerModsData;
                client.OnError += page.LobbyOverlay.OnPlayerModsError;
            }
        }
        foreach (var page in new[] { _searchProfilePage, _myProfilePage })
        {
            ReplayManager.OnReplayReady += page.OnReplayReady;
            ReplayManager.OnReplayUnavailable += page.OnReplayUnavailable;
        }
    }

    private void Unsubscribe()
    {
        if (!_subscribed) return;
        _subscribed = false;
        var client = CelesteRankedModule.Client;
        if (client != null)
        {
            client.OnLeaderboardData -= _leaderboardPage.OnLeaderboardData;
            foreach (var page in new[] { _searchProfilePage, _myProfilePage })
            {
                client.OnProfileData -= page.OnProfileData;
                client.OnError -= page.OnClientError;
                client.OnMatchDetailData -= page.OnMatchDetailData;
                client.OnPlayerMatchesData -= page.OnPlayerMatchesData;
                client.OnLobbyHistoryData -= page.OnLobbyHistoryData;
                client.OnLobbyDetailData -= page.LobbyOverlay.OnLobbyDetailData;
                client.OnLobbyStandingsData -= page.LobbyOverlay.OnLobbyStandingsData;
                client.OnLobbyMapResultsData -= page.LobbyOverlay.OnLobbyMapResultsData;
                client.OnLobbyPlayerModsData -= page.LobbyOverlay.OnPlayerModsData;
                client.OnError -= page.LobbyOverlay.OnPlayerModsError;
            }
        }
        foreach (var page in new[] { _searchProfilePage, _myProfilePage })
        {
            ReplayManager.OnReplayReady -= page.OnReplayReady;
            ReplayManager.OnReplayUnavailable -= page.OnReplayUnavailable;
        }
    }

    public override void Update()
    {
        base.Update();
        if (!_canInput) return;
        JournalCursor.Update();
        if (Input.MenuJournal.Pressed)
        {
            // The journal key closes the book from any page.
            Audio.Play(SFX.ui_main_button_back);
            CloseToOpener();
            return;
        }
        // A click that changed or closed the page ends this frame's update, so the page does not
        // also react to it.
        if (HandleCursorNavigation()) return;

        var page = CurrentPage;
        // Every page change, from any source, is caught here, so OnEnter runs once per change on
        // the next Update.
        if (_lastPage != _page)
        {
            _lastPage = _page;
            page.OnEnter?.Invoke();
        }
        if (page.HandlesCancel)
        {
            if (Input.MenuCancel.Pressed || Input.Pause.Pressed)
            {
                Audio.Play(SFX.ui_main_button_back);
                CloseToOpener();
                return;
            }
        }
        page.Update?.Invoke();
        // This runs after the page's own update, on every page without HandlesCancel.
        if (!page.HandlesCancel) BackToCoverIfUnhandled();
    }

    private bool HandleCursorNavigation()
    {
        if (JournalCursor.TryClick(out var kind, out int target))
        {
            switch (kind)
            {
                case JournalCursor.Kind.PageDot:
                    if (target != _page)
                    {
                        Audio.Play(target > _page ? SFX.ui_main_rollover_down : SFX.ui_main_rollover_up);
                        // The sync runs before and after the change, so both the old and the new
                        // page drop search input and focus their page-turn zone.
                        SyncPageTurnZoneOnPageChange();
                        _page = target;
                        SyncPageTurnZoneOnPageChange();
                        return true;
                    }
                    return true;
                // At the first or last page the guard fails, and the click falls through to return
                // false.
                case JournalCursor.Kind.PrevPage when _page > 0:
                    Audio.Play(SFX.ui_main_rollover_up);
                    _page -= 1;
                    SyncPageTurnZoneOnPageChange();
                    return true;
                case JournalCursor.Kind.NextPage when _page < _pages.Length - 1:
                    Audio.Play(SFX.ui_main_rollover_down);
                    _page += 1;
                    SyncPageTurnZoneOnPageChange();
                    return true;
            }
            return false;
        }
        // A click that hits nothing outside the page closes the journal.
        if (JournalCursor.ClickedNothing && !JournalCursor.OverPage(PageRect))
        {
            {
                Audio.Play(SFX.ui_main_button_back);
                CloseToOpener();
                return true;
            }
        }

        return false;
    }

    private void BackToCoverIfUnhandled()
    {
        if (Input.MenuCancel.Pressed || Input.Pause.Pressed)
        {
            Audio.Play(SFX.ui_main_button_back);
            _page = 0;
        }
    }

    private void UpdateCoverPage()
    {
        // Right turns from the cover to the leaderboard.
        if (Input.MenuRight.Pressed)
        {
            _page = 1;
            Audio.Play(SFX.ui_main_rollover_down);
            SyncPageTurnZoneOnPageChange();
        }
    }

    // On a page change, every page closes its open search field and the current page focuses
    // its page-turn zone.
    private void SyncPageTurnZoneOnPageChange()
    {
        // Every page closes its search field, not just the current one, so no field stays open on
        // a page that is off screen.
        foreach (var entry in _pages) entry.CloseInput?.Invoke();
        CurrentPage.FocusPageTurn?.Invoke();
    }

    // Draws the current page tilted, then the footer hint, the page-turn strip and the cursor.
    public override void Render()
    {
        if (!Visible || _alpha <= 0f) return;
        float a = _alpha;
        JournalCursor.BeginFrame(-0.025f, JournalBase.Pivot);

        var page = CurrentPage;
        RenderPageRotated(() => page.Render(a));
        RenderFooterHint(a);
        RenderLbPageTurnStrip(a);
        if (_canInput) Cursor.Render();
    }

    /// <summary>
    /// When drawing into the hi-res buffer, no screen scaling is applied here.
    /// </summary>
    private void RenderPageRotated(System.Action drawPageContent)
        => JournalBase.RenderTilted(HiresRenderer.DrawToBuffer ? Matrix.Identity : Engine.ScreenMatrix, drawPageContent);

    // The cover: the page shell with the title wordmark on it.
    private void RenderCoverPage(float a)
    {
        RenderJournalPageShell(a, null);
        ActiveFont.Draw("CELESTE RANKED", new Vector2(933f, 620f), new Vector2(0.5f, 0.5f), Vector2.One * 0.9f, Color.White * a);
    }

    // The shared paper shell for the current page, with the previous page's texture underneath.
    private void RenderJournalPageShell(float a, string title)
        => JournalBase.DrawShell(a, title, CurrentPage.Texture, _page > 0 ? _pages[_page - 1].Texture : null);

    private void RenderFooterHint(float a)
    {
        string hint = CurrentPage.FooterHint?.Invoke();
        if (hint == null) return;
        JournalBase.DrawFooterHint(hint, a, LbInkFaint);
    }

    private void RenderLbPageTurnStrip(float a)
    {
        JournalBase.DrawPageTurnStrip(
            _pages.Length,
            _page,
            a,
            true,
            CurrentPage.PageTurnFocused?.Invoke() ?? true
        );
    }
}
