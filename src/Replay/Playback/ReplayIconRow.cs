using System;
using System.Collections.Generic;
using Celeste.Mod.CelesteRanked.UI;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Utils;

namespace Celeste.Mod.CelesteRanked.Replay.Playback;

/// Clickable replay transport / POV icon row drawn along the bottom of the screen.
public static class ReplayIconRow
{
    /// Computed every Update and memoised per frame: the flat group row is now the only playback
    /// HUD, and both Update and Render call Layout/BuildCells, which construct action delegates for
    /// every cell plus run Measure over all of them. The memo guarantees consistency between the two
    /// within a frame and avoids double delegate allocation.
    private static ulong _laidFrame = ulong.MaxValue;
    /// <summary>
    /// The same list instance is returned on every call, and its contents are replaced only when
    /// the frame counter changes.
    /// </summary>
    private static readonly List<(Cell Cell, Rectangle Rect)> _laid = new List<(Cell Cell, Rectangle Rect)>();

    /// Must match HudBanner's trapezoid geometry exactly so the ghost strip and any leftover call
    /// sites draw the same shape.
    private const float RowH = 44f, GroupPadY = 16f, BottomBleed = 8f;
    internal const float RowCenterY = 1050f;
    /// <summary>
    /// 22 + 16 = 38, so the strip runs from y 1012 to 1088.
    /// </summary>
    internal const float StripHalfHeight = RowH / 2f + GroupPadY;

    private const float IconW = 42f, CellGap = 6f;
    /// Side padding between the row's outer cells and the pad's edges: matches HudBanner's
    /// 24px visual pad plus a few px so the strip frames the row with a deliberate margin
    /// rather than hugging the cells.
    private const float GroupPadX = 38f;
    private const float LabelScale = 0.32f;
    private const float LabelPadX = 16f;
    private const float SeparatorW = 17f;
    /// Max width the POV name is truncated to before measuring its cell.
    private const float PovNameMaxW = 260f;

    internal static bool Eligible => ReplayPlayer.HudEligible;

    public static void Update(Level level)
    {
        if (!Eligible) { Cursor.Deactivate(); _laid.Clear(); _cells.Clear(); return; }
        Cursor.Activate();
        Cursor.Update();

        var laid = Layout(level);
        // Clicks act on cells laid out before any click ran. Render reuses this frame's memo, so a
        // toggled glyph such as Pause/Play only changes on the next frame.
        foreach (var (cell, rect) in laid)
        {
            // Cells with no action (END, the speed readout, separators, GHOSTS with no ghosts
            // loaded) never react to clicks.
            if (cell.OnClick != null && Cursor.Clicked(rect))
            {
                Audio.Play("event:/ui/main/button_select");
                cell.OnClick();
            }
        }
    }

    private static float _alpha = 1f;

    public static void Render(Level level)
    {
        if (!Eligible) return;

        var laid = Layout(level);
        if (laid.Count > 0)
        {
            // The scope ends with this block, so the tooltips and cursor below are drawn outside
            // it. They use fixed colours rather than _alpha.
            using var scope = HudLayer.Begin(
                HudBanner.Occlusion.Alpha("replay_icon_row", StripRect(laid), Engine.DeltaTime),
                out _alpha);

            DrawStripBackground(laid);
            foreach (var (cell, rect) in laid)
                DrawCell(cell, rect);
        }

        // Draw tooltips last so they always sit on top of cells and the strip.
        foreach (var (cell, rect) in laid)
            if (!string.IsNullOrEmpty(cell.Tooltip) && Cursor.IsHovering(rect))
            { DrawTooltip(new Vector2(rect.Center.X, RowCenterY - StripHalfHeight), cell.Tooltip); break; }

        Cursor.Render();
    }

    private enum Glyph { None, SeekBack, StepBack, Play, Pause, StepForward, SeekForward, Minus, Plus, ArrowLeft, ArrowRight }

    private readonly record struct Cell(float Width, Glyph Glyph, string Label, string Tooltip, Action OnClick, Func<bool> IsToggledOn, bool Separator, bool Struck = false);

    private static Cell Icon(Glyph glyph, string tooltip, Action onClick, Func<bool> toggled = null)
        => new Cell(IconW, glyph, null, tooltip, onClick, toggled, false);

    private static Cell Text(string label, string tooltip, Action onClick, Func<bool> toggled = null, float? width = null, bool struck = false)
        => new Cell(width ?? (ActiveFont.Measure(label).X * LabelScale + LabelPadX * 2f), Glyph.None, label, tooltip, onClick, toggled, false, struck);

    private static Cell Separator() => new Cell(SeparatorW, Glyph.None, null, "", null, null, true);

    private static List<(Cell Cell, Rectangle Rect)> Layout(Level level)
    {
        // Several per-frame passes (Update→StripRect, Render→StripRect/Layout/DrawStripBackground, ...)
        // all need the same laid-out cells; BuildCells constructs every cell's action delegates and
        // runs Measure over all of them, so memoising per frame (not per call) avoids redoing that work
        // without changing any output.
        if (_laidFrame == Engine.FrameCounter)
            return _laid;
        _laidFrame = Engine.FrameCounter;

        var cells = BuildCells(level);
        // The total is the sum of the widths plus one gap between each pair of neighbours. For
        // example, three 42px icons give 126 + 2*6 = 138.
        float total = (cells.Count - 1) * CellGap;
        foreach (var cell in cells) total += cell.Width;

        _laid.Clear();
        // This centres the row on the 1920-wide HUD. With the 138px row above, the first cell
        // starts at x = 891.
        float x = 960f - total / 2f;
        foreach (var cell in cells)
        {
            // x stays a float and only each rect is truncated to int, so rounding does not build
            // up across the row. Every cell spans y 1028 to 1072.
            _laid.Add((cell, new Rectangle((int)x, (int)(RowCenterY - RowH / 2f), (int)cell.Width, (int)RowH)));
            x += cell.Width + CellGap;
        }
        return _laid;
    }

    /// Single source of truth for the transport cluster + POV cluster cells and their order.
    /// PRACTICE rides at the far right of the row.
    /// Hint tooltips read from HudHints so the rebind hint can't drift.
    private static readonly List<Cell> _cells = new List<Cell>();
    private static List<Cell> BuildCells(Level level)
    {
        var settings = CelesteRankedModule.Settings;
        // The toggle lambda below captures ghostsShown as it is at build time, so its highlight
        // tracks the state when the row was laid out, not any live change made later in the frame.
        bool hasGhosts = ReplayPlayer.GhostCount > 0, ghostsShown = hasGhosts && ReplayPlayer.AnyGhostsVisible;
        // Reserved width = "0.25x" + pad so the 0.25x->2x levels never shift the row.
        float speedCellWidth = ActiveFont.Measure("0.25x").X * LabelScale + LabelPadX * 2f;
        string povName = HudBanner.TruncateNameToWidth(ReplayPlayer.PrimaryLabel, PovNameMaxW, LabelScale);

        // The list is reused, and Layout consumes it before the next BuildCells clears it.
        _cells.Clear();
        _cells.AddRange(new[]
        {
            /* transport cluster - seek/step are bound shortcuts */
            Icon(Glyph.SeekBack, $"Seek Back (5s) ({KeyName(settings.ReplaySeekBack)})", ReplayPlayer.SeekBackward),
            Icon(Glyph.StepBack, $"Frame Back ({KeyName(settings.ReplayStepBack)})", () => ReplayPlayer.StepBackOneFrame(level)),
            ReplayPlayer.Finished
                ? Text("END", "Replay finished", null)
                : Icon(ReplayPlayer.Paused ? Glyph.Play : Glyph.Pause, $"Pause / Play ({KeyName(settings.ReplayPausePlay)})", ReplayPlayer.TogglePausePlay),
            Icon(Glyph.StepForward, $"Frame Forward ({KeyName(settings.ReplayStepForward)})", () => ReplayPlayer.StepForwardOneFrame(level)),
            Icon(Glyph.SeekForward, $"Seek Forward (5s) ({KeyName(settings.ReplaySeekForward)})", ReplayPlayer.SeekForward),
            Separator(),
            /* speed cluster */
            Icon(Glyph.Minus, $"Slower ({KeyName(settings.ReplaySpeedDown)})", ReplayPlayer.SpeedDown),
            Text($"{ReplayPlayer.Speed:0.##}x", "Playback speed", null, width: speedCellWidth),
            Icon(Glyph.Plus, $"Faster ({KeyName(settings.ReplaySpeedUp)})", ReplayPlayer.SpeedUp),
            Separator(),
            /* POV cluster */
            Text("GHOSTS", hasGhosts ? $"Toggle Ghosts ({KeyName(settings.ReplayToggleGhosts)})" : "No ghosts loaded",
                hasGhosts ? (Action)ReplayPlayer.ToggleGhostsVisibility : null, () => ghostsShown, struck: !ghostsShown),
            Separator(),
            Icon(Glyph.ArrowLeft, $"Previous POV ({KeyName(settings.ReplaySwitchPov)})", () => ReplayPlayer.CyclePov(level, -1)),
            Text(povName, $"Watching. Click to pick ({KeyName(settings.ReplayGhostPanel)})",
                () => ReplayPlayer.OpenGhostPanel(level), width: ActiveFont.Measure(povName).X * LabelScale + LabelPadX * 2f),
            Icon(Glyph.ArrowRight, $"Next POV ({KeyName(settings.ReplaySwitchPov)})", () => ReplayPlayer.CyclePov(level, 1)),
            Separator(),
            /* Right: solo practice (end of the row) */
            Text("PRACTICE", "Play From Here (" + KeyName(settings.ReplayPlayFromHere) + ")", () => ReplayPlayer.EnterPractice(level)),
        });
        return _cells;
    }

    /// Single rect for background fill and occlusion references.
    private static Rectangle StripRect(List<(Cell Cell, Rectangle Rect)> laid)
    {
        // The list must not be empty. x only grows, so the first and last cells are the outermost.
        float minX = laid[0].Rect.Left - GroupPadX, maxX = laid[laid.Count - 1].Rect.Right + GroupPadX;
        float y = RowCenterY - StripHalfHeight, h = StripHalfHeight * 2f;
        return new Rectangle((int)minX, (int)y, (int)(maxX - minX), (int)h);
    }

    private static void DrawStripBackground(List<(Cell Cell, Rectangle Rect)> laid)
    {
        if (laid.Count == 0) return;
        var strip = StripRect(laid);
        HudBanner.DrawInvertedTrapezoid(new Vector2(strip.X, strip.Y), strip.Width, strip.Height, HudBanner.PanelColor * _alpha);
    }

    private static void DrawCell(Cell cell, Rectangle rect)
    {
        var c = new Vector2(rect.Center.X, rect.Center.Y);
        if (cell.Separator)
        {
            // The bar's top sits at c.Y - 14 and it is 28 tall, so it is vertically centred on the
            // row.
            Draw.Rect(c.X - 1f, c.Y - 22f + 8f, 2f, 28f, Color.White * 0.18f * _alpha);
            return;
        }

        bool hovered = cell.OnClick != null && Cursor.IsHovering(rect);
        // The toggled fill takes precedence over the hover fill. Hover is only shown on clickable
        // cells.
        if (cell.IsToggledOn?.Invoke() == true)
            Draw.Rect(rect.X, rect.Y, rect.Width, rect.Height, Color.Goldenrod * 0.55f * _alpha);
        else if (hovered)
            Draw.Rect(rect.X, rect.Y, rect.Width, rect.Height, Color.White * 0.16f * _alpha);

        Color fg = Color.White * _alpha;
        if (cell.Label != null)
        {
            ActiveFont.DrawOutline(cell.Label, c, new Vector2(0.5f, 0.5f), Vector2.One * LabelScale, fg, 1.5f, Color.Black * 0.7f);
            if (cell.Struck)
            {
                // Real "off" state, not just dimmer: strikethrough across the measured label.
                float w = ActiveFont.Measure(cell.Label).X * LabelScale;
                // The line extends 2px past the label on each side.
                Draw.Rect(c.X - w / 2f - 2f, c.Y - 1f, w + 4f, 2f, fg);
            }
        }
        else DrawGlyph(cell.Glyph, c, fg);
    }

    /// Hand-drawn transport glyphs (the debug ⇐/⏸/▶/⇒ glyphs stopped reading over the new visuals).
    private static void DrawGlyph(Glyph glyph, Vector2 c, Color color)
    {
        switch (glyph)
        {
            case Glyph.Play:
                Triangle(c + new Vector2(1f, 0f), 15f, 19f, pointRight: true, color); break;

            case Glyph.Pause:
                Draw.Rect(c.X - 7f, c.Y - 9f, 5f, 18f, color);
                Draw.Rect(c.X + 2f, c.Y - 9f, 5f, 18f, color); break;

            case Glyph.SeekBack:
                Triangle(c + new Vector2(-6f, 0f), 11f, 17f, pointRight: false, color);
                Triangle(c + new Vector2(6f, 0f), 11f, 17f, pointRight: false, color); break;

            case Glyph.SeekForward:
                Triangle(c + new Vector2(-6f, 0f), 11f, 17f, pointRight: true, color);
                Triangle(c + new Vector2(6f, 0f), 11f, 17f, pointRight: true, color); break;

            case Glyph.StepBack:
                Draw.Rect(c.X - 10f, c.Y - 8f, 3f, 16f, color);
                Triangle(c + new Vector2(2f, 0f), 12f, 17f, pointRight: false, color); break;

            case Glyph.StepForward:
                Triangle(c + new Vector2(-2f, 0f), 12f, 17f, pointRight: true, color);
                Draw.Rect(c.X + 7f, c.Y - 8f, 3f, 16f, color); break;

            case Glyph.Minus:
                Draw.Rect(c.X - 8f, c.Y - 2f, 16f, 4f, color); break;

            case Glyph.Plus:
                Draw.Rect(c.X - 8f, c.Y - 2f, 16f, 4f, color);
                Draw.Rect(c.X - 2f, c.Y - 8f, 4f, 16f, color); break;

            case Glyph.ArrowLeft:
                Triangle(c, 10f, 15f, pointRight: false, color); break;

            case Glyph.ArrowRight:
                Triangle(c, 10f, 15f, pointRight: true, color); break;
        }
    }

    /// Horizontal right/left-pointing triangle spanning `w` px wide (`pointRight` false flips it).
    private static void Triangle(Vector2 center, float w, float h, bool pointRight, Color color)
    {
        // There is one 1px row per pixel of height. At h below 1 it still draws one row.
        int rows = Math.Max(1, (int)h);
        float half = (rows - 1) / 2f;
        for (int i = 0; i < rows; i++)
        {
            // frac is 0 at the middle row and 1 at both ends. For h = 19 (half = 9), row 9 is the
            // full w wide and rows 0 and 18 shrink to the 1px minimum. The guard avoids dividing
            // by zero when there is a single row.
            float frac = half <= 0f ? 0f : Math.Abs(i - half) / half;
            float rowW = Math.Max(1f, w * (1 - frac));
            // pointRight keeps the flat side on the left edge (center.X - w/2). Otherwise the rows
            // are right-aligned at center.X + w/2.
            Draw.Rect(pointRight ? center.X - w / 2f : center.X + w / 2f - rowW, center.Y - h / 2f + i, rowW, 1f, color);
        }
    }

    /// Dark pill so the hint reads above the trapezoid.
    private static void DrawTooltip(Vector2 aboveStrip, string text)
    {
        var size = ActiveFont.Measure(text) * 0.38f;
        var anchor = aboveStrip - new Vector2(0f, 14f);
        // The pill extends 10px either side of the text, from anchor.Y - size.Y - 6 down to
        // anchor.Y + 4.
        Draw.Rect(anchor.X - size.X / 2f - 10f, anchor.Y - size.Y - 6f, size.X + 20f, size.Y + 10f, Color.Black * 0.85f);
        ActiveFont.DrawOutline(text, anchor - new Vector2(0f, size.Y / 2f + 1f), new Vector2(0.5f, 0.5f), Vector2.One * 0.38f, Color.White, 2f, Color.Black);
    }

    /// Single user-visible spelling of a binding: read the live bindings through this, never hardcode
    /// "F8" in UI copy.
    private static string KeyName(ButtonBinding binding) => HudHints.KeyName(binding);
}
