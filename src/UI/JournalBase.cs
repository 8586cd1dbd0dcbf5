/*
 * Draws a journal page tilted on screen by rendering it into an offscreen render target and then
 * drawing that target rotated about the page's top-left corner. There are two paths. RenderTilted
 * runs inside a caller's open batch and does everything at once. RenderPageToBuffer renders the
 * shell and content, and BlitTilted must run later on an open batch. Both paths share the buffer
 * and a queue of sharp sprites; sprites queued during content are drawn after the blit, rotated
 * about the same pivot, from a cache of 4x upscaled textures. The rest is page chrome that
 * registers hit areas with JournalCursor while drawing, plus word wrapping and a paging helper.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using System;
using System.Collections.Generic;
using System.Text;

namespace Celeste.Mod.CelesteRanked.UI;

/// <summary>
/// Journal frame: tilted page drawing through an offscreen buffer, paging and reusable page chrome.
/// </summary>
internal static class JournalBase
{
    public const float Scale = 1.0f;
    /// <summary>
    /// Tilt in radians, about -1.43 degrees, shared by the buffer blit, the sharp sprites and
    /// JournalCursor.BeginFrame so hit testing matches what is drawn.
    /// </summary>
    public const float Rotation = -0.025f;
    public const float PageW = 1610f;
    public const float PageH = 1000f;
    /// <summary>
    /// PageX and PageY are the page's top-left corner in screen coordinates and also the rotation
    /// pivot.
    /// </summary>
    public const float PageX = 128f;
    public const float PageY = 120f;
    public const float Pad = 64f;
    public const float TitleY = 44f;
    public const float SubHeaderY = 150f;
    public const float SubHeaderGap = 46f;
    /// <summary>
    /// Footer baseline inside the page, which spans y from 120 to 1120; RowsThatFit stops list rows
    /// 6 px above it.
    /// </summary>
    public const float FooterY = 1028f;
    public const float ListW = 1111.5f;
    public const float BackScale = 0.5f;
    /// <summary>
    /// Multiplying Color by a float scales every channel, giving premultiplied translucent black
    /// that suits the AlphaBlend batches used here.
    /// </summary>
    public static readonly Color Ink = Color.Black * 0.85f;
    public static readonly Color InkSoft = Color.Black * 0.7f;
    public static readonly Color InkFaint = Color.Black * 0.6f;

    /// <summary>
    /// The page's horizontal offset inside the buffer: the buffer is <c>Engine.Width + LeftMargin</c> wide.
    /// </summary>
    private const float LeftMargin = 1610f;
    /// <summary>
    /// Created lazily by EnsureBuffer, shared by both render paths and released only by Dispose.
    /// </summary>
    private static RenderTarget2D _buffer;
    /// <summary>
    /// Upscale factor: PreScaleTexture multiplies pixel size by it and DrawPreScaledCentered
    /// divides draw scale by it, so on-screen size is unchanged.
    /// </summary>
    private const int PreScale = 4;

    /// <summary>A sprite queued at a page position, drawn pre-scaled and tilted after the buffer is blitted.</summary>
    private readonly record struct SharpSprite(MTexture Texture, Vector2 PagePosition, float Scale, Color Color);

    /// <summary>
    /// Keyed by MTexture instance; each value is a GPU texture this class owns and frees in
    /// Dispose.
    /// </summary>
    private static readonly Dictionary<MTexture, Texture2D> _preScaled = [];
    /// <summary>
    /// Filled by DrawSharpCentered during content, cleared at the start of every render and after
    /// each DrawQueuedSharp, so sprites never carry over between frames.
    /// </summary>
    private static readonly List<SharpSprite> _sharp = [];

    /// <summary>
    /// Rotation center for the blit, the sharp sprites and the cursor frame.
    /// </summary>
    public static Vector2 Pivot => new(PageX, PageY);

    /// <summary>How many fixed-height rows from a list top fit on the page before the footer: at least one.</summary>
    public static int RowsThatFit(float listTop, float rowH) => Math.Max(1, (int)((FooterY - 6f - listTop) / rowH));

    /// <summary>
    /// Draw order matters under Deferred sorting: shadow, edge, back, page, then title, each later
    /// draw covering the earlier ones; a fades all of them.
    /// </summary>
    public static void DrawShell(float a, string title, string pageTexture = "page", string backTexture = null)
    {
        // Four shadow rects, offset 12, 9, 6 and 3 px with alpha 0.0125, 0.0167, 0.025 and 0.05,
        // stack into a soft falloff that is darkest near the page.
        for (int i = 4; i >= 1; i--)
        {
            float d = i * 3f;
            Draw.Rect(PageX + d, PageY + d, PageW, PageH, Color.Black * (0.05f / i) * a);
        }

        MTexture edge = MTN.Journal["edge"];
        // Placed at PageX minus its scaled width, so its right side meets the page's left side, at
        // negative-looking x that the buffer's left margin keeps visible.
        edge.Draw(new(PageX - edge.Width * Scale, PageY), Vector2.Zero, Color.White * a, Scale);

        if (backTexture != null)
        {
            MTexture back = MTN.Journal[backTexture];

            // The negative x scale mirrors the texture about PageX so it extends to the left of
            // the page, darkened 20% toward black.
            back.Draw(
                new(PageX, PageY), Vector2.Zero,
                Color.Lerp(Color.White, Color.Black, 0.2f) * a,
                new Vector2(-Scale, Scale));
        }

        MTN.Journal[pageTexture].Draw(new(PageX, PageY), Vector2.Zero, Color.White * a, Scale);

        // A null or empty title draws nothing.
        if (!string.IsNullOrEmpty(title))
            ActiveFont.Draw(title, new(PageX + Pad, PageY + TitleY), Vector2.Zero, Vector2.One * 0.68f * Scale, Color.Black * 0.7f * a);
    }

    public static void DrawFooterHint(string text, float a, Color color) => ActiveFont.Draw(text, new(PageX + Pad, FooterY), Vector2.Zero, Vector2.One * 0.42f, color * a);

    /// <summary>The hit area of the back label drawn at the given position.</summary>
    public static Rectangle BackBounds(float x, float y)
    {
        // Measured at the base 0.5 text scale, then padded 8 px on each side horizontally and 6 px
        // on each side vertically.
        Vector2 size = ActiveFont.Measure("< Back") * 0.5f;
        return new((int)(x - 8f), (int)(y - 6f), (int)(size.X + 16f), (int)(size.Y + 12f));
    }

    public static void DrawBack(float x, float y, float a, bool focused, JournalCursor.Kind kind)
    {
        Rectangle bounds = BackBounds(x, y);
        // The hit area is registered every frame before the hover test, with index 0 since there
        // is one back control per view.
        JournalCursor.AddPage(bounds, kind, 0);

        // Keyboard focus and mouse hover share the highlight colour.
        bool hover = focused || JournalCursor.HoverPage(bounds);
        ActiveFont.Draw("< Back", new Vector2(x, y), Vector2.Zero, Vector2.One * 0.5f * OuiRankedJournal.SelScale(focused),
                (hover ? DetailFocusNav.HighlightColor : OuiRankedJournal.LbInkSoft) * a);
    }

    /// <summary>
    /// Single-line text field that grows to the right to fit its text, up to the page's right
    /// padding, and scrolls its text to keep the caret visible.
    /// </summary>
    internal static class InputBox
    {
        public const float Height = 56f;
        public const float TextScale = 0.46f;
        private const float PadX = 14f;
        private const float BorderW = 2f;

        private static readonly Color FocusedBorder = new(0.75f, 0.55f, 0.1f);

        /// <summary>
        /// How wide the box displays: at least `width`, widening toward the page's right edge while its text needs it.
        /// </summary>
        public static float FittedWidth(float x, float width, TextBuffer buffer)
        {
            // Example: x 200, width 400 and text measuring 1000 give wanted 1000 * 0.46 + 28 = 488
            // and space 128 + 1610 - 64 - 200 = 1474, so the box is 488 wide.
            float wanted = ActiveFont.Measure(buffer.ToString()).X * TextScale + 2 * PadX,
                  space = PageX + PageW - Pad - x;

            // Math.Max keeps max at least min, because Math.Clamp throws when min exceeds max,
            // which would happen when the box starts too close to the right edge.
            return Math.Clamp(wanted, width, Math.Max(width, space));
        }

        /// <summary>The input box on screen, for the page cursor to aim at.</summary>
        public static Rectangle Bounds(float x, float y, float width) => new((int)x, (int)y, (int)width, (int)Height);

        /// <summary>The label above an input box, returning the y below it.</summary>
        public static float DrawLabel(string label, float x, float y, float a)
        {
            ActiveFont.Draw(label, new Vector2(x, y), Vector2.Zero, Vector2.One * TextScale * Scale, OuiRankedJournal.LbInkFaint * a);
            return y + SubHeaderGap;
        }

        public static void Draw(float x, float y, float width, TextBuffer buffer, string placeholder, bool focused, float a,
                                JournalCursor.Kind kind, int index = 0)
        {
            // The fitted width feeds both the hit area and the drawing, so clicks match the
            // visible box.
            width = FittedWidth(x, width, buffer);
            Rectangle bounds = Bounds(x, y, width);
            JournalCursor.AddPage(bounds, kind, index);

            Color edge = (focused || JournalCursor.HoverPage(bounds) ? FocusedBorder : OuiRankedJournal.LbInkFaint) * a;
            Monocle.Draw.Rect(x, y, width, Height, Color.Black * 0.05f * a);
            // Four BorderW strips draw the top, bottom, left and right edges over the faint fill.
            Monocle.Draw.Rect(x, y, width, BorderW, edge);
            Monocle.Draw.Rect(x, y + Height - BorderW, width, BorderW, edge);
            Monocle.Draw.Rect(x, y, BorderW, Height, edge);
            Monocle.Draw.Rect(x + width - BorderW, y, BorderW, Height, edge);

            bool empty = buffer.Length == 0;
            string text = empty ? placeholder : buffer.ToString();
            // Scroll is how far the caret passes the inner area; e.g. caret 500 in an area of 372
            // shifts the text 128 px left so the caret sits at the right edge.
            float caret = ActiveFont.Measure(buffer.BeforeCaret).X * TextScale,
                  area = width - PadX * 2,
                  scroll = Math.Max(0f, caret - area);

            ActiveFont.Draw(
                text, new(x + PadX - scroll, y + Height / 2), new(0f, .5f), Vector2.One * TextScale,
                (empty ? OuiRankedJournal.LbInkFaint : OuiRankedJournal.LbInk) * a);

            // Returns when unfocused, or when the caret is not forced solid and the scene is in
            // the off half of its 0.5 s blink.
            if (!focused || !buffer.CursorSolid && !Engine.Scene.BetweenInterval(.5f))
                return;

            // At position zero the caret sits at the left padding regardless of scroll.
            float caretOffset = buffer.InputCursor > 0 ? caret - scroll : 0;

            // A 2 px bar centred on the caret x, inset 10 px from the top and bottom of the box.
            Monocle.Draw.Rect(
                x + PadX + caretOffset - 1, y + 10, 2,
                Height - 20,
                OuiRankedJournal.LbInk * a);
        }
    }

    /// <summary>
    /// One journal page: its title, render and input hooks, and the page texture it is drawn on.
    /// </summary>
    internal sealed class Page
    {
        /// <summary>
        /// Only Title and Render must be set; the other hooks may stay null, and Texture defaults
        /// to the same page texture DrawShell uses.
        /// </summary>
        public required string Title { get; init; }
        public required Action<float> Render { get; init; }
        public Action OnEnter { get; init; }
        public Action Update { get; init; }
        public Func<string> FooterHint { get; init; }
        public Func<bool> PageTurnFocused { get; init; }
        public Action CloseInput { get; init; }
        public Action FocusPageTurn { get; init; }
        public bool HandlesCancel { get; init; }
        public string Texture { get; init; } = "page";
    }

    /// <summary>
    /// A paged track: declares how many pages it has and how a turn changes the page.
    /// </summary>
    internal sealed class Paging(Func<int> getPage, Action<int> changePage, int pageCount)
    {
        /// <summary>
        /// Read through the delegate on each access, so the owner keeps the page state and this
        /// class holds none.
        /// </summary>
        public int Page => getPage();

        public int Count => pageCount;

        /// <summary>Moves one page in the given direction, with the menu's page-flip sound: false at either end.</summary>
        public bool TryTurn(int direction)
        {
            // The target is used only for the bounds check; changePage receives the direction, so
            // the owner applies it as a step.
            int target = getPage() + direction;

            // Example: on page 0 a turn of -1 gives -1 and fails silently, with no sound.
            if (target < 0 || target >= pageCount)
                return false;

            Audio.Play(direction < 0 ? "event:/ui/main/rollover_up" : "event:/ui/main/rollover_down");
            changePage(direction);
            return true;
        }

        /// <summary>
        /// Turns a page on a pressed left or right, read through the typing-safe input when <paramref name="whileTyping"/> is set.
        /// </summary>
        public bool TryEdgeTurn(bool whileTyping = false)
        {
            // Left is checked first; when left is pressed but the turn fails, right is not read
            // that frame.
            if (whileTyping ? RawMenuInput.MenuLeftWhileTyping() : Input.MenuLeft.Pressed)
                return TryTurn(-1);

            // Short-circuit: TryTurn runs only when right was pressed.
            return (whileTyping ? RawMenuInput.MenuRightWhileTyping() : Input.MenuRight.Pressed) && TryTurn(1);
        }
    }

    // Drawing

    public static void DrawTextCentered(string text, float centerX, float y, float scale, Color color, float a) =>
        ActiveFont.Draw(text, new Vector2(centerX, y), new Vector2(0.5f, 0f), Vector2.One * scale * Scale, color * a);

    /// <summary>
    /// y is advanced by reference so the caller continues below the last line; alpha is not applied
    /// here, so the colour must already be faded.
    /// </summary>
    public static void DrawLines(IEnumerable<string> lines, float x, ref float y, float scale, Color color, float lineHeight)
    {
        foreach (string line in lines)
        {
            ActiveFont.Draw(line, new Vector2(x, y), Vector2.Zero, Vector2.One * scale, color);
            y += lineHeight;
        }
    }

    public static List<string> WrapLines(string text, float maxWidth, float scale)
    {
        // Text without newlines skips the split and wraps as one paragraph.
        if (!text.Contains('\n'))
            return WrapParagraph(text, maxWidth, scale);

        List<string> lines = [];

        foreach (string paragraph in text.Split('\n'))
        {
            List<string> wrapped = WrapParagraph(paragraph, maxWidth, scale);

            // An empty paragraph, such as the one between two consecutive newlines, wraps to no
            // lines, since "" splits to one empty word that never grows the line; a blank entry
            // keeps the gap.
            if (wrapped.Count == 0)
                lines.Add("");
            else
                lines.AddRange(wrapped);
        }

        return lines;
    }

    /// <summary>
    /// Wraps one paragraph at word breaks, splitting a word wider than the measure.
    /// </summary>
    private static List<string> WrapParagraph(string text, float maxWidth, float scale)
    {
        // Greedy fill: each word joins the current line while the measured result fits maxWidth.
        List<string> lines = [];
        StringBuilder line = new();

        foreach (string word in text.Split(' '))
        {
            string candidate = line.Length == 0 ? word : line + " " + word;

            if (ActiveFont.Measure(candidate).X * scale <= maxWidth)
            {
                line.Clear();
                line.Append(candidate);
                continue;
            }

            // The word does not fit here, so the current line is finished before the word is
            // placed.
            if (line.Length > 0)
            {
                lines.Add(line.ToString());
                line.Clear();
            }

            // A word that fits alone starts the next line.
            if (ActiveFont.Measure(word).X * scale <= maxWidth)
            {
                line.Append(word);
                continue;
            }

            // A token wider than the whole measure (a map's path, say) has to split mid-token rather than overflow the page.
            StringBuilder run = new();

            foreach (char glyph in word)
            {
                // The run.Length check keeps at least one glyph per line, so a single glyph wider
                // than maxWidth still advances instead of emitting endless empty lines.
                if (run.Length > 0 && ActiveFont.Measure(run.ToString() + glyph).X * scale > maxWidth)
                {
                    lines.Add(run.ToString());
                    run.Clear();
                }

                run.Append(glyph);
            }

            // The last partial run becomes the open line, so following words can join it.
            line.Append(run);
        }

        if (line.Length > 0)
            lines.Add(line.ToString());

        return lines;
    }

    /// <summary>The page-turn strip: one dot per page, plus the flanking arrows. The current page's dot draws full white and larger.</summary>
    public static void DrawPageTurnStrip(int count, int current, float a, bool interactive, bool focused = true)
    {
        MTexture dot = GFX.Gui["dot_outline"];
        MTexture arrow = GFX.Gui["dotarrow_outline"];
        float total = (dot.Width + 4f) * count;
        // The strip is drawn in screen space at a fixed point, so its hit areas go through
        // AddScreen rather than the tilted AddPage.
        Vector2 center = new(960f, 1040f);

        for (int i = 0; i < count; i++)
        {
            Vector2 position = center + new Vector2(-total / 2f + dot.Width * (i + .5f), 0f);
            // Hit area padded 14 px wider and 22 px taller than the dot.
            Rectangle bounds = CenteredRect(position, dot.Width + 14f, dot.Height + 22f);
            bool hover = false;

            if (interactive)
            {
                JournalCursor.AddScreen(bounds, JournalCursor.Kind.PageDot, i);
                hover = JournalCursor.HoverScreen(bounds);
            }

            bool currentPage = i == current;
            // The current page shows full alpha at 1.3x size, a hovered dot 0.7 and the rest 0.25.
            float alpha = currentPage ? 1f : hover ? 0.7f : 0.25f;
            dot.DrawCentered(position, Color.White * alpha * a, currentPage ? 1.3f : 1f);
        }

        float arrowAlpha = (focused ? 1f : .35f) * a;
        // Arrows get alpha 0 at the first or last page and are dimmed to 0.35 while the strip is
        // unfocused; hovering raises them to full a.
        float leftButton = current > 0 ? arrowAlpha : 0f;
        float rightButton = current < count - 1 ? arrowAlpha : 0f;
        Vector2 leftArrow = center + new Vector2(-total / 2f - 50f, 0f),
                rightArrow = center + new Vector2(total / 2f + 50f, 0f);
        Rectangle leftBounds = CenteredRect(leftArrow, arrow.Width + 24f, arrow.Height + 22f),
                  rightBounds = CenteredRect(rightArrow, arrow.Width + 24f, arrow.Height + 22f);

        if (interactive)
        {
            // Arrows are registered only when a turn exists that way, so hidden arrows cannot be
            // clicked.
            if (current > 0)
            {
                JournalCursor.AddScreen(leftBounds, JournalCursor.Kind.PrevPage, 0);

                if (JournalCursor.HoverScreen(leftBounds))
                    leftButton = a;
            }

            if (current < count - 1)
            {
                JournalCursor.AddScreen(rightBounds, JournalCursor.Kind.NextPage, 0);

                if (JournalCursor.HoverScreen(rightBounds))
                    rightButton = a;
            }
        }

        // The left arrow is the right-arrow texture rotated by pi.
        arrow.DrawCentered(leftArrow, Color.White * leftButton, 1f, MathF.PI);
        arrow.DrawCentered(rightArrow, Color.White * rightButton);
    }

    public static Rectangle CenteredRect(Vector2 center, float width, float height) =>
        new((int)(center.X - width / 2), (int)(center.Y - height / 2), (int)width, (int)height);

    // Rendering

    /// <summary>
    /// The buffer covers the page plus its left margin; it is created once and reused until disposed.
    /// </summary>
    private static void EnsureBuffer(GraphicsDevice gd)
    {
        // Width is Engine.Width plus LeftMargin so content at negative page x still lands inside;
        // height is at least the page's bottom. The size is fixed at first creation.
        _buffer ??= new(gd, (int)(Engine.Width + LeftMargin), (int)Math.Max(Engine.Height, PageY + PageH),
                                false, SurfaceFormat.Color, DepthFormat.None);
    }

    private static void RestoreTargets(GraphicsDevice gd, RenderTargetBinding[] previousTargets)
    {
        // An empty binding list means the backbuffer was active; SetRenderTarget(null) resets the
        // viewport to the full backbuffer, so the engine viewport is set back.
        if (previousTargets.Length == 0)
        {
            gd.SetRenderTarget(null);
            gd.Viewport = Engine.Viewport;
        }
        else
            gd.SetRenderTargets(previousTargets);
    }

    /// <summary>
    /// The LeftMargin translation shifts all page drawing right inside the buffer, which keeps the
    /// edge strip and mirrored back texture from being clipped.
    /// </summary>
    private static void BeginPageBatch(SamplerState sampler) =>
        Draw.SpriteBatch.Begin(
            SpriteSortMode.Deferred, BlendState.AlphaBlend, sampler,
            DepthStencilState.Default, RasterizerState.CullNone, null,
            Matrix.CreateTranslation(LeftMargin, 0, 0));

    /// <summary>
    /// Ends the caller's batch, renders content into the buffer, then begins a new batch with
    /// screenMatrix and leaves it open for the caller to end. Unlike RenderPageToBuffer it neither
    /// draws the shell nor starts a cursor frame.
    /// </summary>
    public static void RenderTilted(Matrix screenMatrix, Action content)
    {
        GraphicsDevice gd = Engine.Graphics.GraphicsDevice;
        EnsureBuffer(gd);

        RenderTargetBinding[] previousTargets = gd.GetRenderTargets();
        // Ending first flushes the caller's deferred draws to the previous target before the
        // target switches.
        Draw.SpriteBatch.End();

        gd.SetRenderTarget(_buffer);
        gd.Clear(Color.Transparent);
        _sharp.Clear();

        BeginPageBatch(SamplerState.LinearClamp);
        content();
        Draw.SpriteBatch.End();

        RestoreTargets(gd, previousTargets);

        Draw.SpriteBatch.Begin(
            SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp,
            DepthStencilState.Default, RasterizerState.CullNone, null, screenMatrix);

        // Origin (LeftMargin + PageX, PageY) is the page corner in buffer coordinates; placing it
        // at Pivot puts the page where it was drawn and makes Rotation turn it about that corner.
        Draw.SpriteBatch.Draw(_buffer, Pivot, null, Color.White, Rotation, new(LeftMargin + PageX, PageY), Scale, SpriteEffects.None, 0f);
        DrawQueuedSharp();
    }

    public static void DrawSharpCentered(MTexture texture, Vector2 pagePosition, float scale, Color color) =>
        _sharp.Add(new(texture, pagePosition, scale, color));

    private static void DrawQueuedSharp()
    {
        // Each queued position is rotated about Pivot by the blit's angle, so a sprite lands on
        // the tilted page; e.g. Pivot + (100, 0) becomes about Pivot + (99.97, -2.5).
        float cos = MathF.Cos(Rotation),
              sin = MathF.Sin(Rotation);

        foreach ((MTexture texture, Vector2 position, float scale, Color color) in _sharp)
        {
            Vector2 offset = position - Pivot;
            DrawPreScaledCentered(texture, Pivot + new Vector2(cos * offset.X - sin * offset.Y, sin * offset.X + cos * offset.Y), color, scale);
        }

        _sharp.Clear();
    }

    /// <summary>Draws a 4x upscaled copy of a sprite at a quarter of the scale, so it stays sharp under the page tilt.</summary>
    private static void DrawPreScaledCentered(MTexture texture, Vector2 position, Color color, float scale)
    {
        if (!_preScaled.TryGetValue(texture, out Texture2D pre))
            _preScaled[texture] = pre = PreScaleTexture(texture);

        // Centres on the sprite's full size minus DrawOffset, scaled into upscaled pixel space.
        Vector2 origin = (new Vector2(texture.Width, texture.Height) / 2f - texture.DrawOffset) * PreScale;
        // Drawing at scale / 4 restores the requested size, and the sprite is rotated by Rotation
        // to match the page.
        Draw.SpriteBatch.Draw(pre, position, null, color, Rotation, origin, scale / PreScale, SpriteEffects.None, 0f);
    }

    private static Texture2D PreScaleTexture(MTexture texture)
    {
        Color[] pixels = RankIcon.ReadPixels(texture);
        int width = texture.ClipRect.Width, height = texture.ClipRect.Height;
        Color[] scaled = new Color[width * PreScale * height * PreScale];

        // Nearest-neighbour upscale: every source pixel becomes a 4x4 block; e.g. target (9, 5)
        // reads source (2, 1).
        for (int y = 0; y < height * PreScale; y++)
        for (int x = 0; x < width * PreScale; x++)
            scaled[y * width * PreScale + x] = pixels[y / PreScale * width + x / PreScale];

        Texture2D result = new(Engine.Graphics.GraphicsDevice, width * PreScale, height * PreScale);
        result.SetData(scaled);
        return result;
    }

    /// <summary>
    /// First half of the two-phase path. BeginFrame runs first so hit areas registered during
    /// content use this frame's tilt. It begins its own batch, so no SpriteBatch may be open, and
    /// BlitTilted must follow on an open batch.
    /// </summary>
    public static void RenderPageToBuffer(float a, string title, Action content, string pageTexture = "page", string backTexture = null)
    {
        JournalCursor.BeginFrame(Rotation, Pivot);

        GraphicsDevice gd = Engine.Graphics.GraphicsDevice;
        EnsureBuffer(gd);

        RenderTargetBinding[] previousTargets = gd.GetRenderTargets();
        gd.SetRenderTarget(_buffer);
        gd.Clear(Color.Transparent);
        _sharp.Clear();

        BeginPageBatch(SamplerState.LinearClamp);
        DrawShell(a, title, pageTexture, backTexture);
        content();
        Draw.SpriteBatch.End();

        RestoreTargets(gd, previousTargets);
    }

    /// <summary>
    /// Blits the rendered buffer onto the active batch, tilted on its pivot, then draws the queued sharp sprites.
    /// </summary>
    public static void BlitTilted()
    {
        // Before any render the buffer does not exist, so nothing is drawn and queued sprites stay
        // queued.
        if (_buffer == null)
            return;

        Draw.SpriteBatch.Draw(_buffer, Pivot, null, Color.White, Rotation, new(LeftMargin + PageX, PageY), Scale, SpriteEffects.None, 0f);
        DrawQueuedSharp();
    }

    /// <summary>
    /// Frees the buffer and every cached texture; the next render recreates the buffer lazily and
    /// the cache refills on demand.
    /// </summary>
    public static void Dispose()
    {
        _buffer?.Dispose();
        _buffer = null;

        foreach (Texture2D texture in _preScaled.Values)
            texture.Dispose();
        _preScaled.Clear();
    }

    /// <summary>The detail view's back and its right-aligned action, each a JournalCursor record. A disabled action is
    /// drawn faded and is not clickable.</summary>
    public static void DrawDetailHeader(float x, float y, float right, float a, string actionLabel, bool backFocused,
                                        bool actionFocused, JournalCursor.Kind backKind, JournalCursor.Kind actionKind,
                                        bool actionEnabled = true)
    {
        DrawBack(x, y, a, backFocused, backKind);

        if (string.IsNullOrEmpty(actionLabel))
            return;

        Vector2 scale = ActiveFont.Measure(actionLabel) * 0.5f;
        // Bounds use the same padding as BackBounds, measured leftward from the right-aligned
        // text.
        Rectangle bounds = new((int)(right - scale.X - 8f), (int)(y - 6f), (int)(scale.X + 16f), (int)(scale.Y + 12f));

        // A disabled action is not registered and never shows hover, and its text is drawn at half
        // alpha.
        if (actionEnabled)
            JournalCursor.AddPage(bounds, actionKind, 0);

        bool hover = actionEnabled && (actionFocused || JournalCursor.HoverPage(bounds));
        Color textColor = hover ? DetailFocusNav.HighlightColor : OuiRankedJournal.LbInkSoft;
        ActiveFont.Draw(actionLabel, new Vector2(right, y), new Vector2(1f, 0f), Vector2.One * 0.5f * OuiRankedJournal.SelScale(actionFocused),
                (textColor * a) * (actionEnabled ? 1f : 0.5f));
    }
}
