using System;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CelesteRanked.UI;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

/// <summary>
/// Pointer hover/selection for the journal. Every clickable page rectangle registers itself by
/// calling <see cref="AddPage"/> or <see cref="AddScreen"/> while it is drawn during a frame;
/// the targets are cleared again in <see cref="BeginFrame"/>.
/// </summary>
internal static class JournalCursor
{
    /// <summary>What kind of list row a pointer target represents.</summary>
    internal enum Kind
    {
        PageDot,
        PrevPage,
        NextPage,
        LeaderboardRow,
        LeaderboardSearch,
        SpTab,
        SpSearch,
        SpRow,
        SpBack,
        DetailBack,
        DetailWatch,
        DetailWatchPrev,
        DetailWatchNext,
        DetailPlayer,
        LobbyDetailRow,
        LobbyRightRow,
        BrowserRoomRow,
        BrowserCodeBox,
        BrowserJoin,
        BrowserBack,
        PlayerModRow,
        LobbyPlayerRow,
        LobbySettingsRow,
        BlockedBack,
        BlockedAction,
        SpAvatar,
        AvatarBack,
        AvatarLink,
        SpEditProfile,
        AchievementBack,
        SpMapPool,
        MapPoolRow,
    }

    /// <summary>
    /// PageSpace selects the hover test: true compares against the un-rotated cursor
    /// (PagePosition), false against the raw screen cursor.
    /// </summary>
    private readonly record struct Target(Rectangle Rect, Kind Kind, int Index, bool PageSpace);

    private static readonly System.Collections.Generic.List<Target> _targets = new();

    /// <summary>Mouse position transformed into page space — the frame is drawn rotated, so its
    /// reference screen-space rects never see a raw cursor position.</summary>
    public static Vector2 PagePosition { get; private set; }

    /// <summary>Mouse wheel direction this frame: +1 scrolled up, -1 down, 0 none.</summary>
    public static int WheelDelta { get; private set; }

    /// <summary>Call before the page draws.</summary>
    public static void BeginFrame(float pageRotation, Vector2 pivot)
    {
        // Targets are registered again while the page draws, so clearing here keeps only this
        // frame's rows hittable and stops the list from growing every frame.
        _targets.Clear();
        var offset = Cursor.Position - pivot;
        // Rotating the cursor offset by minus the page rotation about the pivot undoes the page's
        // rotation. With rotation 0, cos is 1 and sin is 0, so PagePosition equals
        // Cursor.Position.
        float cos = System.MathF.Cos(-pageRotation);
        float sin = System.MathF.Sin(-pageRotation);
        PagePosition = new Vector2(cos * offset.X - sin * offset.Y, sin * offset.X + cos * offset.Y) + pivot;
    }

    /// <summary>Registers a clickable page rectangle.</summary>
    public static void AddPage(Rectangle rect, Kind kind, int index = 0)
    {
        _targets.Add(new Target(rect, kind, index, true));
    }

    /// <summary>Registers a screen-space clickable rectangle.</summary>
    public static void AddScreen(Rectangle rect, Kind kind, int index = 0)
    {
        _targets.Add(new Target(rect, kind, index, false));
    }

    /// <summary>True if the pointer is over the given page rectangle.</summary>
    public static bool HoverPage(Rectangle rect) =>
        Cursor.Active && Cursor.OnScreen && rect.Contains((int)PagePosition.X, (int)PagePosition.Y);

    public static bool HoverScreen(Rectangle rect) => Cursor.IsHovering(rect);

    /// <summary>The pointer target under the cursor, if any.</summary>
    public static bool TryHover(out Kind kind, out int index)
    {
        // Placeholder values only; callers should read kind and index only when the method returns
        // true.
        kind = Kind.PageDot;
        index = 0;
        if (!Cursor.Active)
            return false;
        // The first matching target wins, so where targets overlap, the one registered earlier
        // during drawing takes the pointer.
        foreach (var target in _targets)
        {
            bool over = target.PageSpace ? HoverPage(target.Rect) : HoverScreen(target.Rect);
            if (over)
            {
                kind = target.Kind;
                index = target.Index;
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether the confirm button was pressed this frame.</summary>
    private static bool Clicked => Cursor.ConfirmPressed;

    /// <summary>Consumes the click if it landed on a registered target; false otherwise (or if
    /// there were no pointer input this frame).</summary>
    public static bool TryClick(out Kind kind, out int index)
    {
        kind = Kind.PageDot;
        index = 0;
        // Short-circuit: without a press, TryHover never runs and the out values keep their
        // defaults.
        return Clicked && TryHover(out kind, out index);
    }

    /// <summary>Cursor mode is on and the confirm button was pressed.</summary>
    public static bool ClickedNothing => Cursor.Active && Clicked;

    /// <summary>Whether the pointer is over the given page rectangle (backwards-compatible name
    /// for <see cref="HoverPage"/>).</summary>
    public static bool OverPage(Rectangle pageRect) => HoverPage(pageRect);

    /// <summary>Call once per frame: reads the pointer state.</summary>
    public static void Update()
    {
        // Re-activated on every update, so pointer mode resumes after Deactivate once the journal
        // updates again.
        Cursor.Activate();
        Cursor.Update();
        int wheel = MInput.Mouse.WheelDelta;
        // Only the direction is kept, so one frame moves at most one step however far the wheel
        // turned (120 becomes 1, -240 becomes -1).
        WheelDelta = wheel == 0 ? 0 : System.Math.Sign(wheel);
    }

    /// <summary>Stop reading the pointer (journal closed): no stale pointer selections.</summary>
    public static void Deactivate()
    {
        Cursor.Deactivate();
        // Dropping the targets and the wheel value means a reopened journal cannot react to rows
        // from its last frame.
        _targets.Clear();
        WheelDelta = 0;
    }
}

/// <summary>
/// Shared drawing and hit-testing for a list row on the journal's pages: the translucent
/// background plate and the pointer target.
/// </summary>
internal static class JournalRow
{
    /// <summary>Clickable bottom edge of the page list area in page-space y.</summary>
    private const float ListBottom = 1056f;

    /// <summary>Opacity of the alternating row background.</summary>
    public const float ShadeAlpha = 0.08f;

    /// <summary>The row's pointer hit area — matches the background plate.</summary>
    public static Rectangle Bounds(float x, float y, float w, float rowH) =>
        new((int)(x - 10f), (int)(y - 4f), (int)(w + 10f), (int)(rowH - 2f));

    /// <summary>The row background plate, drawn behind the row's content (which brightens if
    /// the row is hovered).</summary>
    public static void DrawShade(Rectangle rect, float a, bool alternate, bool highlight)
    {
        // Both plates can draw on the same row, so a highlighted alternate row stacks the dark
        // shade and the highlight tint.
        if (alternate)
            Draw.Rect(rect.X, rect.Y, rect.Width, rect.Height, Color.Black * ShadeAlpha * a);
        if (highlight)
            Draw.Rect(rect.X, rect.Y, rect.Width, rect.Height, DetailFocusNav.HighlightColor * 0.2f * a);
    }

    /// <summary>
    /// Registers the pointer target and draws the row's translucent background plate, which
    /// brightens slightly when the row is highlighted or hovered. Returns whether the pointer
    /// is on it. Rows below <see cref="ListBottom"/> register no target and draw no plate.
    /// </summary>
    public static bool DrawBackground(Rectangle rect, float a, bool selected, bool alternate, JournalCursor.Kind kind, int index)
    {
        // A row whose bottom passes 1056 is skipped completely: it registers no target, draws no
        // plate, and reports no hover.
        if (rect.Bottom > ListBottom)
            return false;

        // Registration is what lets TryClick find the row; HoverPage alone only drives the
        // highlight.
        JournalCursor.AddPage(rect, kind, index);
        var hover = JournalCursor.HoverPage(rect);
        DrawShade(rect, a, alternate, selected || hover);
        return hover;
    }
}
