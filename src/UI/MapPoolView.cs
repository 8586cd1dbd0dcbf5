/*
 * Shows the player's map pool tree as a read-only, scrollable list: each map reads On or Off, and
 * each group shows how many of its maps are enabled. Open flattens the tree into rows once. Update
 * passes wheel and navigation input to the shared DetailFocusNav, whose back callback is Close.
 * Render draws the visible slice of rows and also recomputes VisibleRows, which the next Update
 * uses for scrolling.
 */
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.CelesteRanked.Generation;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteRanked.UI;

/// Your map pool, read-only: the whole nested tree, excluded maps struck through.
/// Nothing here is actionable but backing out.
internal sealed class MapPoolView
{
    private const float RowH = 44f;
    private const float IndentW = 28f;

    /// <summary>
    /// Starts at 12 and changes only when Render reaches the row list, which sets it to the number
    /// of rows that fit on screen.
    /// </summary>
    private int VisibleRows = 12;
    private readonly DetailFocusNav _nav = new DetailFocusNav();
    private string _username = "";
    private List<Row> _rows = [];
    private string _note;

    public bool IsOpen { get; private set; }

    public bool RawInput
    {
        get => _nav.RawInput;
        set => _nav.RawInput = value;
    }

    /// `excluded` null = the player has no pool saved yet.
    public void Open(string username, IReadOnlyCollection<string> excluded, bool vanillaLocked)
    {
        IsOpen = true;
        _username = username;
        _nav.Reset();
        // Rows are built once here, so later changes to the pool are not shown until the view is
        // opened again.
        _rows = excluded == null ? [] : BuildRows(excluded, vanillaLocked);
        _note = excluded == null ? "No map pool saved." : null;
        Audio.Play(SFX.ui_main_button_select);
    }

    public void Close()
    {
        IsOpen = false;
        _rows = [];
    }

    private static List<Row> BuildRows(IReadOnlyCollection<string> excluded, bool vanillaLocked)
    {
        var rows = new List<Row>();

        void Walk(MapPoolNode node, int depth)
        {
            // Only a node whose path is exactly "Celeste" counts as locked. A locked group always
            // counts all of its maps as enabled, whatever the excluded set holds.
            bool vanilla = vanillaLocked && node.Path == "Celeste";
            if (node.IsMap)
            {
                bool off = !vanilla && RandoPool.IsExcluded(node.Path, excluded);
                rows.Add(new Row(node.Label, depth, off ? "Off" : "On", off));
                return;
            }
            var maps = node.Maps().ToList();
            // For example, a group with 5 maps, 2 of them excluded, shows "3/5".
            int on = vanilla
                ? maps.Count
                : maps.Count(m => !RandoPool.IsExcluded(m.Path, excluded));
            rows.Add(new Row(node.Label, depth, $"{on}/{maps.Count}", on == 0));
            // A fully excluded group, or the locked group, stays collapsed, so its children get no
            // rows.
            if (on == 0 || vanilla) return;
            foreach (var c in node.Children) Walk(c, depth + 1);
        }

        foreach (var root in MapPools.Tree) Walk(root, 0);
        return rows;
    }

    public bool Update()
    {
        if (!IsOpen) return false;

        int wheel = JournalCursor.WheelDelta;
        // A positive wheel delta plays the up sound. A sound plays only when ScrollBy returns
        // true.
        if (_nav.ScrollBy(wheel, _rows.Count, VisibleRows))
            Audio.Play(wheel > 0 ? SFX.ui_main_rollover_up : SFX.ui_main_rollover_down);

        // Backing out, the only live action, closes the view; all other callbacks do nothing.
        _nav.Update(_rows.Count, hasWatch: false, watchReachable: false, hasDownload: false, downloadReachable: false,
            VisibleRows, onBack: Close, () => { }, () => { }, _ => { }, () => { }, null);
        // Returns true whenever the view was open when this call began, even if backing out closed
        // it during the call.
        return true;
    }

    public void Render(float alpha, float x, float y, float width)
    {
        if (!IsOpen) return;

        DetailFocusNav.DrawHeader(x, y, x + width, alpha, _nav.Current, hasWatch: false, hasDownload: false);
        y += 60f;

        ActiveFont.Draw(_username.Length > 0 ? _username + " map pool:" : "Map pool:",
            new Vector2(x, y), Vector2.Zero, Vector2.One * 0.55f, JournalBase.Ink * alpha);
        y += 58f;

        if (_note != null)
        {
            ActiveFont.Draw(_note, new Vector2(x, y), Vector2.Zero, Vector2.One * 0.40f,
                JournalBase.InkSoft * alpha);
            return;
        }

        VisibleRows = JournalBase.RowsThatFit(y, RowH);
        // For example, with 30 rows, 12 visible and a scroll start of 10, rows 10 through 21 are
        // drawn and the footer reads "11-22 of 30".
        int start = _nav.ClampScrollForRender(_rows.Count, VisibleRows);
        int end = System.Math.Min(_rows.Count, start + VisibleRows);

        for (int i = start; i < end; i++)
        {
            bool sel = JournalRow.DrawBackground(new Rectangle((int)x, (int)y, (int)width, (int)RowH), alpha,
                _nav.Current == DetailFocusNav.Focus.List && _nav.SelectedIndex == i, i % 2 == 1,
                JournalCursor.Kind.MapPoolRow, i);
            var row = _rows[i];
            // An off row stays faint even when it is selected.
            var col = row.Off ? JournalBase.InkFaint : sel ? JournalBase.Ink : JournalBase.InkSoft;
            // Each nesting level indents by 28 pixels, so a depth-2 label starts at x + 68.
            float labelX = x + 12f + row.Depth * IndentW;
            ActiveFont.Draw(row.Label, new Vector2(labelX, y + RowH / 2), new Vector2(0, 0.5f),
                Vector2.One * (row.Depth == 0 ? 0.42f : 0.38f), col * alpha);
            ActiveFont.Draw(row.Value, new Vector2(x + width - 12f, y + RowH / 2), new Vector2(1, 0.5f),
                Vector2.One * 0.36f, (row.Off ? Color.OrangeRed : JournalBase.InkFaint) * alpha);
            y += RowH;
        }

        if (_rows.Count > VisibleRows)
            ActiveFont.Draw($"{start + 1}-{end} of {_rows.Count}", new Vector2(x, y + 10f),
                Vector2.Zero, Vector2.One * 0.32f, JournalBase.InkFaint * alpha);
    }

    /// <summary>
    /// Value holds the display text: "On" or "Off" for a map, or "enabled/total" for a group.
    /// </summary>
    private readonly record struct Row(string Label, int Depth, string Value, bool Off);
}
