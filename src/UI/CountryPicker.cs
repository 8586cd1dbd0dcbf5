/*
 * A modal, searchable list for choosing a country code or "(No flag)". Open clears the query,
 * rebuilds the rows and selects the current code. Update, called each frame while open, feeds
 * typed characters into the query, re-ranks the rows through Fold and MatchRank, then handles
 * cancel, up/down, mouse clicks and confirm, and returns true once the dialog has closed. Render
 * draws the same window of rows, starting at _top, using the RowRect geometry that Update's click
 * test uses. Row 0 is the null "(No flag)" entry after every rebuild.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Celeste;
using Celeste.Mod.CelesteRanked.Lobby;
using Microsoft.Xna.Framework;
using MonoMod.RuntimeDetour;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

// Picker dialog for our flags. We can't insert rows into vanilla's
internal sealed class CountryPicker
{
    /// <summary>
    /// Number of rows in the scroll window, both drawn and clickable; KeepSelectedVisible keeps
    /// _top within it.
    /// </summary>
    private const int VisibleRows = 8;
    /// <summary>
    /// Caps appended characters only; backspace still works at the limit.
    /// </summary>
    private const int MaxQueryLength = 30;

    private const float PanelW = 680f;
    private const float PanelY = 190f;
    private const float RowH = 56f;
    private const float PadX = 22f;
    private const float TextScale = 0.46f;

    /// <summary>
    /// Raw typed text; it is trimmed and folded only inside Refilter, so the box shows exactly what
    /// was typed.
    /// </summary>
    private readonly StringBuilder _query = new StringBuilder();
    // null = "(No flag)", always
    private readonly List<Countries.Country?> _rows = new List<Countries.Country?>();
    /// <summary>
    /// Index into _rows; _top below is the first row shown.
    /// </summary>
    private int _selected;
    private int _top;

    public bool IsOpen { get; private set; }

    public void Open(string? current)
    {
        IsOpen = true;
        _query.Clear();
        Refilter();
        // Refilter with an empty query lists every country, so a known code is found; FindIndex
        // returns -1 for an unknown code, which Max turns into 0, the "(No flag)" row.
        _selected = current is null ? 0 : Math.Max(0, _rows.FindIndex(r => r?.Code == current));
        KeepSelectedVisible();
    }

    public void Close() => IsOpen = false;

    // Called from OnUpdate (~60 Hz) while open
    public bool Update(ConcurrentQueue<char> typed, out bool picked, out string? code)
    {
        // A true return means the dialog closed this call; picked tells a cancel (false) from a
        // choice, and code stays null for "(No flag)".
        picked = false;
        code = null;
        bool queryChanged = false;
        // Drains everything queued since the last call in order; '\b' deletes one character and
        // other control characters are dropped.
        while (typed.TryDequeue(out char c))
        {
            if (c == '\b')
            {
                if (_query.Length > 0)
                {
                    _query.Remove(_query.Length - 1, 1);
                    queryChanged = true;
                }
            }
            else if (!char.IsControl(c) && _query.Length < MaxQueryLength)
            {
                _query.Append(c);
                queryChanged = true;
            }
        }
        if (queryChanged)
        {
            Refilter();
            // After an edit the first match (row 1) is selected instead of "(No flag)", e.g. query
            // "fr" with two matches gives 3 rows and selection 1; an empty query or no match
            // selects row 0.
            _selected = _query.Length > 0 && _rows.Count > 1 ? 1 : 0;
            KeepSelectedVisible();
        }

        // Cancel is checked before navigation and picking, so cancel and confirm in the same frame
        // closes without a choice.
        if (RawMenuInput.MenuCancelWhileTyping())
        {
            global::Celeste.Input.MenuCancel.ConsumePress();
            global::Celeste.Audio.Play(SFX.ui_main_button_back);
            Close();
            return true;
        }
        // Up wins over down; the selection moves at most one row per call.
        if (RawMenuInput.MenuUpHeldWhileTyping() && _selected > 0)
        {
            _selected--;
            global::Celeste.Audio.Play(SFX.ui_main_rollover_up);
            KeepSelectedVisible();
        }
        else if (RawMenuInput.MenuDownHeldWhileTyping() && _selected < _rows.Count - 1)
        {
            _selected++;
            global::Celeste.Audio.Play(SFX.ui_main_rollover_down);
            KeepSelectedVisible();
        }

        // Mouse: clicking a visible row selects and confirms it, same as
        // hovering then pressing confirm.
        for (int vi = _top; vi < Math.Min(_top + VisibleRows, _rows.Count); vi++)
        {
            // Clicking a visible row selects and confirms it, using the same row rectangles that
            // Render draws.
            if (Cursor.Clicked(RowRect(vi - _top)))
            {
                _selected = vi;
                return Pick(out picked, out code);
            }
        }

        if (RawMenuInput.MenuConfirmWhileTyping())
        {
            // Consumed so the menu underneath doesn't also act on this press.
            global::Celeste.Input.MenuConfirm.ConsumePress();
            return Pick(out picked, out code);
        }
        return false;
    }

    private bool Pick(out bool picked, out string? code)
    {
        global::Celeste.Audio.Play(SFX.ui_main_button_select);
        picked = true;
        // The "(No flag)" row gives a null code with picked still true.
        code = _rows[_selected]?.Code;
        Close();
        return true;
    }

    // Strip diacritics and case so "aland" matches "Åland Islands", "cote"
    // matches "Côte d'Ivoire", and a country keyboard-typed without accent keys
    private static string Fold(string text)
    {
        // FormD splits accented letters into base letter plus combining mark; marks are dropped
        // and the rest lowercased, e.g. "Å" becomes "a".
        var sb = new StringBuilder(text.Length);
        foreach (char c in text.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    // Rank for sorting. 0: exact code match
    // 1: a word of the name starts with query, 2: query appears within, -1: no match
    private static int MatchRank(Countries.Country c, string query)
    {
        // Both comparisons are ordinal against the folded query, so they only match codes and
        // SearchKey text stored in that same form.
        if (c.Code == query)
            return 0;
        // SearchKey holds '|'-separated words; a prefix of any word ranks 1, e.g. "cote" against
        // the word "cote".
        foreach (string word in c.SearchKey.Split('|'))
            if (word.StartsWith(query, StringComparison.Ordinal))
                return 1;
        if (c.SearchKey.Contains(query, StringComparison.Ordinal))
            return 2;
        return -1;
    }

    private void Refilter()
    {
        // Trimming first makes a whitespace-only query count as empty.
        string query = Fold(_query.ToString().Trim());
        _rows.Clear();
        // The "(No flag)" row is always first, whatever the query.
        _rows.Add(null);
        if (query.Length == 0)
        {
            foreach (var c in Countries.All)
                _rows.Add(c);
            return;
        }
        // OrderBy is stable, so rows of equal rank keep the list's order.
        foreach (var (country, _) in Countries.All
                     .Select(c => (c, MatchRank(c, query)))
                     .Where(m => m.Item2 >= 0)
                     .OrderBy(m => m.Item2))
            _rows.Add(country);
    }

    /// <summary>
    /// Tints the selected row's background and the text of the selected or hovered row.
    /// </summary>
    private static readonly Color FocusColor = new Color(0.95f, 0.8f, 0.3f);

    /// <summary>
    /// Centres the panel on a 1920-wide screen: (1920 - 680) / 2 = 620.
    /// </summary>
    private static float PanelX => (1920f - PanelW) / 2f;
    /// <summary>
    /// Rows start 90 below the panel top (y = 280), leaving room for the search line.
    /// </summary>
    private static float ListY => PanelY + 90f;

    /// <summary>
    /// E.g. selection 10 with _top 0 gives _top 3 (rows 3–10 shown); the clamp keeps _top at 0 when
    /// there are 8 rows or fewer.
    /// </summary>
    private void KeepSelectedVisible()
    {
        if (_selected < _top)
            _top = _selected;
        else if (_selected >= _top + VisibleRows)
            _top = _selected - VisibleRows + 1;
        _top = Math.Clamp(_top, 0, Math.Max(0, _rows.Count - VisibleRows));
    }

    /// <summary>
    /// visibleIndex counts from _top, so index 2 is at y = 280 + 2 × 56 = 392.
    /// </summary>
    private static Rectangle RowRect(int visibleIndex) =>
        new Rectangle((int)PanelX, (int)(ListY + visibleIndex * RowH), (int)PanelW, (int)RowH);

    public void Render(float alpha)
    {
        if (!IsOpen)
            return;
        // Header plus eight rows plus margin: 80 + 8 × 56 + 10 = 538.
        float panelH = 80f + VisibleRows * RowH + 10f;

        Draw.Rect(0f, 0f, 1920f, 1080f, Color.Black * 0.6f * alpha);
        Draw.Rect(PanelX, PanelY, PanelW, panelH, Color.Black * 0.9f * alpha);
        Draw.HollowRect(PanelX, PanelY, PanelW, panelH, Color.White * 0.35f * alpha);

        // The underscore blinks on a half-second interval; an empty query shows the dimmed
        // placeholder instead.
        string queryText = _query.Length > 0 ? _query + (Engine.Scene.BetweenInterval(0.5f) ? "_" : "") : "Search...";
        ActiveFont.Draw(queryText, new Vector2(PanelX + PadX, 220f), Vector2.Zero, Vector2.One * TextScale,
            (_query.Length > 0 ? Color.White : Color.White * 0.45f) * alpha);

        for (int vi = _top; vi < Math.Min(_top + VisibleRows, _rows.Count); vi++)
        {
            var rect = RowRect(vi - _top);
            bool selected = vi == _selected;
            // The selected row always counts as hovered; mouse hover recolours text but only
            // selection fills the background.
            bool hovered = selected || Cursor.IsHovering(rect);
            if (selected)
                Draw.Rect(rect.X, rect.Y, rect.Width, rect.Height, FocusColor * 0.18f * alpha);

            // Centres one scaled text line vertically in the row.
            float y = rect.Y + (RowH - ActiveFont.LineHeight * TextScale) / 2f;
            float x = rect.X + PadX;
            var country = _rows[vi];
            if (country is { } c)
                x += CountryFlag.RenderBeforeText(c.Code, x, y, TextScale, alpha);
            string name = country?.Name ?? "(No flag)";
            // The name is cut to the width left between the flag and the row's right padding.
            ActiveFont.Draw(Fit(name, rect.Right - PadX - x), new Vector2(x, y), Vector2.Zero, Vector2.One * TextScale,
                (hovered ? FocusColor : country is null ? Color.White * 0.6f : Color.White) * alpha);
        }

        // Only the "(No flag)" row remains, so nothing matched.
        if (_rows.Count == 1)
            ActiveFont.Draw("Not found :(", new Vector2(PanelX + PadX, ListY + RowH + 12f), Vector2.Zero, Vector2.One * TextScale,
                Color.White * 0.45f * alpha);
    }

    /// Trim with "..." to fit.
    private static string Fit(string text, float maxWidth)
    {
        // Drops one character at a time until text plus "..." fits or one character is left;
        // TrimEnd avoids a space before the ellipsis.
        if (ActiveFont.Measure(text).X * TextScale <= maxWidth)
            return text;
        while (text.Length > 1 && ActiveFont.Measure(text + "...").X * TextScale > maxWidth)
            text = text.Substring(0, text.Length - 1);
        return text.TrimEnd() + "...";
    }
}
