/*
 * Shows the journal's leaderboard as a scrollable, server-paged player list with a debounced
 * username search. Each frame Update first runs a pending search refresh, then lets pointer wheel
 * and clicks act, then hands controller input to the handler for the current zone (List, Search or
 * PageTurn), and finally tries an edge turn to the next journal page. Refresh asks the client for
 * page 1, and MaybeLoadMoreLeaderboard asks for the next page once the selection nears the end of
 * the loaded rows. OnLeaderboardData appends each reply, so rows accumulate across pages until a
 * page-1 reply clears them. Render draws the list window centred on the selection and the search
 * box with a page counter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.CelesteRanked.Net;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

/// <summary>
/// The journal's leaderboard page: the player list (elo / tier / win rate), its search
/// field, and the page-turn zone below the list.
/// </summary>
public sealed class LeaderboardPage
{
    /// <summary>
    /// Called with a player's id and username when a row is confirmed or clicked.
    /// </summary>
    private readonly Action<string, string> _onOpenProfile;
    private readonly JournalBase.Paging _paging;
    private readonly Action<float, string> _renderPageShell;

    private int _lbSelected;
    /// <summary>
    /// Highest server page merged into _lbEntries; 0 until the first reply, so the first request
    /// for more asks for page 1.
    /// </summary>
    private int _lbLoadedPage;
    /// <summary>
    /// Set when a request is sent and cleared by OnLeaderboardData, so the list never has two
    /// requests in flight.
    /// </summary>
    private bool _lbLoading;
    /// <summary>
    /// Seconds of typing pause before a changed query triggers Refresh; each keystroke restarts the
    /// countdown.
    /// </summary>
    private const float LbSearchDebounceTime = 0.35f;

    /// <summary>How far left of the name column the country flag starts.</summary>
    private const float FlagLeftMove = 16f;

    /// <summary>
    /// Clear space between the right end of a rank label and the flag that follows it. The flag
    /// is shifted right so it starts no further left than this past the rank label's right end.
    /// </summary>
    private const float RankFlagGap = 10f;
    private readonly System.Collections.Generic.List<LeaderboardEntry> _lbEntries = new();
    private int _lbTotalPages = 1;
    private readonly TextBuffer _lbQuery = new();
    private bool _lbSearchDirty;
    private float _lbSearchDebounce;
    /// <summary>
    /// Characters from the text-input callback wait here and are applied only during
    /// UpdateLbSearchZone, so the query changes at one point in the frame.
    /// </summary>
    private readonly ConcurrentQueue<char> _lbTyped = new();

    internal LeaderboardPage(Action<string, string> onOpenProfile, JournalBase.Paging paging, Action<float, string> renderPageShell)
    {
        _onOpenProfile = onOpenProfile;
        _paging = paging;
        _renderPageShell = renderPageShell;
    }

    /// <summary>Leaderboard page zones — the list, the search field, and the page-turn zone below it.</summary>
    public enum LbZone { List, Search, PageTurn }
    public LbZone Zone { get; set; }

    /// <summary>Per-frame update — pointer targets, zone navigation, edge-turn.</summary>
    public void Update()
    {
        // Debounce countdown: the refresh fires on the first frame after 0.35 s pass with no
        // further edits.
        if (_lbSearchDirty)
        {
            _lbSearchDebounce -= Engine.DeltaTime;
            if (_lbSearchDebounce <= 0)
            {
                _lbSearchDirty = false;
                Refresh();
            }
        }

        // A click on a row or on the search box takes the whole frame, so zone input doesn't also
        // act on it.
        if (HandleCursor())
            return;

        bool turned = Zone switch
        {
            LbZone.List => UpdateLbListZone(),
            LbZone.Search => UpdateLbSearchZone(),
            _ => UpdateLbPageTurnZone(),
        };

        // Edge-turn: a deliberate push past the zone's edge moves to the adjacent page.
        bool searching = Zone == LbZone.Search;
        // TryEdgeTurn runs only when the zone handler did not already use the input. If the page
        // turned while the search field was open, the field is closed so text input stops.
        if (!turned && _paging.TryEdgeTurn(searching) && searching)
            CloseSearch();
    }

    private bool HandleCursor()
    {
        int wheel = JournalCursor.WheelDelta;
        if (wheel != 0 && Zone != LbZone.Search && _lbEntries.Count > 0)
        {
            // Wheel up (+1) moves the selection toward the top. The result is clamped to the
            // loaded rows, so with 30 rows and selection 29, scrolling down leaves it at 29 and
            // plays no sound.
            int next = Math.Clamp(_lbSelected - wheel, 0, _lbEntries.Count - 1);
            if (next != _lbSelected)
            {
                _lbSelected = next;
                Zone = LbZone.List;
                Audio.Play(wheel > 0 ? SFX.ui_main_rollover_up : SFX.ui_main_rollover_down);
                MaybeLoadMoreLeaderboard();
            }
        }

        if (!JournalCursor.TryClick(out var kind, out int index))
            return false;

        switch (kind)
        {
            case JournalCursor.Kind.LeaderboardRow:
                // The index comes from the frame's registered targets and can be out of range if
                // the rows changed since they were drawn, so the click is used but nothing
                // happens.
                if (index < 0 || index >= _lbEntries.Count)
                    return true;
                if (Zone == LbZone.Search)
                    CloseSearch();
                Zone = LbZone.List;
                _lbSelected = index;
                Audio.Play(SFX.ui_main_button_select);
                _onOpenProfile(_lbEntries[index].Player.Id, _lbEntries[index].Player.Username);
                return true;
            case JournalCursor.Kind.LeaderboardSearch:
                if (Zone != LbZone.Search)
                {
                    Audio.Play(SFX.ui_main_rollover_down);
                    OpenSearch();
                }
                return true;
        }

        return false;
    }

    /// <summary>Footer hint copy.</summary>
    internal string FooterHint => _lbEntries.Count > 0 ? "Select a player to view their profile" : null;

    private bool UpdateLbListZone()
    {
        if (RawMenuInput.PressedOrRepeating(Input.MenuUp) && _lbSelected > 0)
        {
            _lbSelected--;
            Audio.Play(SFX.ui_main_rollover_up);
        }

        // Down is always reported as handled, even on the last row, so holding it never falls
        // through to an edge turn. On the last row it moves to the page-turn zone only once every
        // server page is loaded. Otherwise it waits while more rows load.
        if (RawMenuInput.PressedOrRepeating(Input.MenuDown))
        {
            if (_lbSelected < _lbEntries.Count - 1)
            {
                _lbSelected++;
                Audio.Play(SFX.ui_main_rollover_down);
                MaybeLoadMoreLeaderboard();
            }
            else if (_lbLoadedPage >= _lbTotalPages)
            {
                Audio.Play(SFX.ui_main_rollover_down);
                Zone = LbZone.PageTurn;
            }
            return true;
        }

        if (Input.MenuRight.Pressed)
        {
            Audio.Play(SFX.ui_main_rollover_down);
            OpenSearch();
            return true;
        }

        if (Input.MenuConfirm.Pressed && _lbEntries.Count > 0)
        {
            Audio.Play(SFX.ui_main_button_select);
            _onOpenProfile(_lbEntries[_lbSelected].Player.Id, _lbEntries[_lbSelected].Player.Username);
            return true;
        }

        return false;
    }

    private bool UpdateLbSearchZone()
    {
        // A left or right press first moves the caret. Only when the caret is already at the start
        // does left fall through and close the search.
        if (RawMenuInput.MenuLeftWhileTyping() && _lbQuery.MoveLeft())
            return true;
        if (RawMenuInput.MenuRightWhileTyping() && _lbQuery.MoveRight())
            return true;

        // Escape / gamepad B, and sliding left off the field, close the search. Its own
        // keys are consumed before the journal's handlers run, so this never closes the
        // journal too.
        if (RawMenuInput.MenuCancelWhileTyping() || RawMenuInput.MenuLeftWhileTyping())
        {
            // Consuming these presses stops the same Escape or B press from closing the journal or
            // opening the pause menu.
            Input.MenuCancel.ConsumePress();
            Input.Pause.ConsumePress();
            Audio.Play(SFX.ui_main_rollover_up);
            CloseSearch();
            return true;
        }

        if (RawMenuInput.MenuDownWhileTyping())
        {
            Audio.Play(SFX.ui_main_rollover_down);
            // Text input is stopped before leaving the field, just as in CloseSearch.
            TextInputField.End(OnLbCharTyped, true);
            Zone = LbZone.PageTurn;
            return true;
        }

        while (_lbTyped.TryDequeue(out char c))
        {
            const int maxLen = 40;
            // The callback sends backspace as '\b'. Other control characters are dropped, and
            // Insert refuses to grow the query past 40 characters.
            if (c == '\b')
            {
                if (_lbQuery.Backspace())
                    MarkLbSearchDirty();
            }
            else if (!char.IsControl(c) && _lbQuery.Insert(c, maxLen))
                MarkLbSearchDirty();
        }

        return false;
    }

    private bool UpdateLbPageTurnZone()
    {
        if (RawMenuInput.PressedOrRepeating(Input.MenuUp))
        {
            Audio.Play(SFX.ui_main_rollover_up);
            OpenSearch();
            return true;
        }

        if (Input.MenuConfirm.Pressed && _lbEntries.Count > 0)
        {
            Audio.Play(SFX.ui_main_button_select);
            _onOpenProfile(_lbEntries[_lbSelected].Player.Id, _lbEntries[_lbSelected].Player.Username);
            return true;
        }

        return false;
    }

    public void OpenSearch()
    {
        Zone = LbZone.Search;
        _lbQuery.CaretToEnd();
        // Text typed while the field was closed would otherwise be inserted the moment it reopens.
        while (_lbTyped.TryDequeue(out _)) { } // drop any stale keystrokes
        TextInputField.Begin(OnLbCharTyped, true);
    }

    public void CloseSearch()
    {
        Zone = LbZone.List;
        TextInputField.End(OnLbCharTyped, true);
    }

    private void OnLbCharTyped(char c)
    {
        _lbTyped.Enqueue(c);
    }

    private void MarkLbSearchDirty()
    {
        _lbSearchDirty = true;
        _lbSearchDebounce = LbSearchDebounceTime;
    }

    /// <summary>Load the next page when near the end of the loaded list.</summary>
    private void MaybeLoadMoreLeaderboard()
    {
        if (_lbLoading || _lbLoadedPage >= _lbTotalPages)
            return;
        // Asks for more once the selection is within six rows of the end: with 50 rows loaded,
        // selecting index 44 sends the request.
        if (_lbSelected >= _lbEntries.Count - 6)
            RequestMoreLeaderboard();
    }

    public void Refresh()
    {
        _lbLoading = true;
        // A new query restarts from the top. The old rows stay until the page-1 reply clears them.
        _lbSelected = 0;
        string query = _lbQuery.Length > 0 ? _lbQuery.ToString() : null;
        // An empty query is sent as null. If there is no client, nothing is sent and _lbLoading
        // stays set.
        CelesteRankedModule.Client?.SendLeaderboardRequest(1, null, query);
    }

    private void RequestMoreLeaderboard()
    {
        if (_lbLoading || _lbLoadedPage >= _lbTotalPages)
            return;
        _lbLoading = true;
        string query = _lbQuery.Length > 0 ? _lbQuery.ToString() : null;
        CelesteRankedModule.Client?.SendLeaderboardRequest(_lbLoadedPage + 1, null, query);
    }

    public void OnLeaderboardData(S2C_LeaderboardDataPayload p)
    {
        // Page 1 means a fresh query or a first load, so it replaces the list. Any later page is
        // appended after the rows already held.
        if (p.Page == 1)
            _lbEntries.Clear();
        _lbEntries.AddRange(p.Entries);
        _lbLoadedPage = p.Page;
        _lbTotalPages = p.TotalPages;
        _lbLoading = false;
    }

    /// <summary>Render the leaderboard page. <paramref name="a"/> is the page's fade factor.</summary>
    public void Render(float a)
    {
        _renderPageShell(a, "LEADERBOARD");

        Draw.Rect(OuiRankedJournal.LbDividerX, 177.6f, 2f, 884.8f, OuiRankedJournal.LbInkFaint * a);
        RenderLbList(a);
        RenderLbSearch(a);
    }

    /// <summary>The main list: header row, rule, then the visible window of rows around the selection.</summary>
    private void RenderLbList(float a)
    {
        float x = 192f;
        float y = 270f;
        float rankCol = 0f;
        float nameCol = 64f;
        float eloCol = 560f;
        float tierCol = 700f;
        float winCol = 980f;
        if (_lbEntries.Count == 0)
        {
            ActiveFont.Draw(_lbLoading ? "Loading..." : "No players found.", new Vector2(x, y),
                Vector2.Zero, Vector2.One * 0.5f, OuiRankedJournal.LbInkFaint * a);
            return;
        }

        const float headerScale = 0.4f;
        ActiveFont.Draw("#", new Vector2(x + rankCol, y), Vector2.Zero, Vector2.One * headerScale,
            OuiRankedJournal.LbInkFaint * a);
        ActiveFont.Draw("Player", new Vector2(x + nameCol + CountryFlag.SlotWidth(0.48f), y), Vector2.Zero, Vector2.One * headerScale,
            OuiRankedJournal.LbInkFaint * a);
        ActiveFont.Draw("elo", new Vector2(x + eloCol, y), Vector2.Zero, Vector2.One * headerScale,
            OuiRankedJournal.LbInkFaint * a);
        ActiveFont.Draw("Tier", new Vector2(x + tierCol, y), Vector2.Zero, Vector2.One * headerScale,
            OuiRankedJournal.LbInkFaint * a);
        ActiveFont.Draw("Win%", new Vector2(x + winCol, y), Vector2.Zero, Vector2.One * headerScale,
            OuiRankedJournal.LbInkFaint * a);
        y += 34f;
        Draw.Rect(x, y, 1111.5f, 1f, OuiRankedJournal.LbInkFaint * a);
        y += 16f;

        float rowH = 48f;
        // The header and rule put the first row at y 320, so (1022 − 320) / 48 gives 14 visible
        // rows. At least one row is always shown.
        int maxVisible = Math.Max(1, (int)((1022f - y) / rowH));
        // Centres the window on the selection but keeps it full at the end. With 50 rows,
        // selection 20 starts at 13, while selection 48 starts at 36 rather than 41.
        int start = Math.Max(0, Math.Min(_lbSelected - maxVisible / 2, _lbEntries.Count - maxVisible));
        var match = CelesteRankedModule.Match;
        for (int i = start; i < Math.Min(start + maxVisible, _lbEntries.Count); i++)
        {
            var entry = _lbEntries[i];
            var player = entry.Player;
            // The selection is only highlighted while the list zone has focus. Hover highlighting
            // is handled separately by DrawBackground.
            bool sel = i == _lbSelected && Zone == LbZone.List;
            // The viewing player's own row gets a green name and a "(you)" suffix.
            bool isMe = match?.PlayerId != null && player.Id == match.PlayerId;
            bool hover = JournalRow.DrawBackground(
                new Rectangle((int)(x - 10f), (int)(y - 4), 1121, (int)(rowH - 2)),
                a, sel, (i - start) % 2 == 1, JournalCursor.Kind.LeaderboardRow, i);

            float scale = OuiRankedJournal.SelScale(sel | hover);
            var nameColor = isMe ? new Color(0.15f, 0.4f, 0.25f) * a : OuiRankedJournal.LbInk * a;

            string tierText = RankIcon.Label(player.Tier, player.SubTier);
            string rankStr = entry.Rank.HasValue ? $"{entry.Rank}." : "-";
            float rankScale = 0.44f * scale;
            ActiveFont.Draw(rankStr, new Vector2(x + rankCol, y), Vector2.Zero, Vector2.One * rankScale,
                OuiRankedJournal.LbInkFaint * a);
            // Pushes the flag, and the name after it, to the right only when a wide rank label
            // would touch it. The flag normally starts at x + 48. With a measured label width of
            // 80 at rankScale 0.44, flagX is x + 45.2, so there is no shift.
            float flagX = x + rankCol + ActiveFont.Measure(rankStr).X * rankScale + RankFlagGap;
            float nameShift = Math.Max(0f, flagX - (x + nameCol - FlagLeftMove));
            float nameScale = 0.48f * scale;

            CountryFlag.RenderBeforeText(player.Country, x + nameCol - FlagLeftMove + nameShift, y, nameScale, a);
            ActiveFont.Draw(player.Username + (isMe ? "  (you)" : ""),
                new Vector2(x + nameCol + CountryFlag.SlotWidth(nameScale) + nameShift, y), Vector2.Zero,
                Vector2.One * 0.48f * scale, nameColor);
            ActiveFont.Draw(MatchHud.RankText(player.Elo), new Vector2(x + eloCol, y), Vector2.Zero,
                Vector2.One * 0.44f * scale, OuiRankedJournal.LbInkSoft * a);
            ActiveFont.Draw(tierText, new Vector2(x + tierCol, y), Vector2.Zero,
                Vector2.One * 0.4f * scale, OuiRankedJournal.TierColor(player.Tier) * a);
            ActiveFont.Draw($"{entry.WinRate * 100f:0}%", new Vector2(x + winCol, y), Vector2.Zero,
                Vector2.One * 0.44f * scale, OuiRankedJournal.LbInkSoft * a);

            y += rowH;
        }
    }

    private void RenderLbSearch(float a)
    {
        float x = OuiRankedJournal.LbSearchX;
        float y = JournalBase.InputBox.DrawLabel("SEARCH", x, 270f, a);
        JournalBase.InputBox.Draw(x, y, OuiRankedJournal.LbSearchW, _lbQuery, "Username...",
            Zone == LbZone.Search, a, JournalCursor.Kind.LeaderboardSearch, 0);

        // Shows how many server pages are loaded out of the total, not which screen of rows is
        // visible.
        ActiveFont.Draw($"Page {_lbLoadedPage} / {_lbTotalPages}",
            new Vector2(x, y + 56f + 24f), Vector2.Zero,
            Vector2.One * 0.4f, OuiRankedJournal.LbInkFaint * a);
    }
}
