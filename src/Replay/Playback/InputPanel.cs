/*
 * Draws a replay overlay of the player's recorded inputs: a direction plus or an analog stick, a
 * row of action buttons with an optional feather ring, and a lower row for talk and pause. An
 * after-update hook adds one panel to each level while a replay plays, and the panel removes
 * itself once playback stops. Each render first rescans the replay if the file changed, so the
 * ring and top bar fit the whole replay rather than one frame. It then moves the panel by mouse
 * drag, saved in the settings, and draws the box, the faded outline layer and the held inputs on
 * top.
 */
using System;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using Celeste.Mod.CelesteRanked.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.Utils;

namespace Celeste.Mod.CelesteRanked.Replay.Playback;

[Tracked]
public class InputPanel : Entity {
    private static readonly Color AnalogBackground = Color.Gray * 0.7f;

    /// <summary>
    /// Held and Pressed are bit masks into the frame's input bitmask, and HiddenWhenHeld suppresses
    /// the held look while its bit is set.
    /// </summary>
    private readonly record struct Button(string Key, ushort Held, ushort Pressed, ushort HiddenWhenHeld = 0);

    private const float Square = 52f;
    private const float Gap = 8f;
    private const float PlusSquare = 36f;
    private const float PlusGap = 4f;
    private const float PlusSize = 3 * PlusSquare + 2 * PlusGap;
    private const float PaddingX = 20f;
    private const float PaddingY = 14f;
    private const float BoxAlpha = 0.5f;
    private const int LayerWidth = 900;
    private const int LayerHeight = 220;
    private const float IdleAlpha = 0.35f;
    private const float LabelScale = 0.45f;
    private const float LabelPadding = 8f;
    private const float ArrowFill = 0.7f;
    private const float BarHeight = 5f;
    private const float BarGap = 3f;
    private const float StickRadius = 28.6f;
    private const float DotSize = 30f;
    private const float DotInset = 5f;
    private const float DirectionTolerance = 0.02f;
    private const float AnalogOutline = 4f;
    private const float AimThreshold = 0.25f;

    /// <summary>
    /// Each entry pairs a held bit with a pressed bit nine places higher, for example 16 and 512
    /// for jump.
    /// </summary>
    private static readonly Button[] NormalRow = [
        new("RANKED_INPUT_JUMP", 16, 512),
        new("RANKED_INPUT_DASH", 32, 1024),
        new("RANKED_INPUT_GRAB", 64, 2048),
        new("RANKED_INPUT_DEMO", 128, 4096),
    ];

    /// <summary>
    /// Talk counts as held only while bit 32 is clear, and neither entry has a pressed bit, so
    /// neither ever gets a press bar.
    /// </summary>
    private static readonly Button[] DetailedRow = [
        new("RANKED_INPUT_TALK", 256, 0, 32),
        new("RANKED_INPUT_PAUSE", 8192, 0),
    ];

    /// <summary>
    /// Bits 1, 2, 4 and 8 are left, right, up and down, with up as negative Y in screen space.
    /// </summary>
    private static readonly (Vector2 unit, ushort bit)[] Directions = [
        (new(-1f, 0f), 1), (new(1f, 0f), 2),
        (new(0f, -1f), 4), (new(0f, 1f), 8),
    ];

    private static InputPanel _instance;

    /// <summary>
    /// Scan reruns whenever ReplayPlayer.CurrentFile differs from this reference.
    /// </summary>
    private static ReplayFile _scanned;
    private static bool _featherShown;
    private static bool _dashOnlyUpUsed;

    /// <summary>
    /// Walks every room frame by frame, up to the shorter of the two frame lists, and ORs each
    /// frame's result into the flags so one matching frame is enough. The ring flag is set when the
    /// feather vector is nonzero and points away from the digital direction. The top bar flag is
    /// set when the aim is upward past the threshold while bit 4 is clear.
    /// </summary>
    private static void Scan(ReplayFile file) {
        _featherShown = _dashOnlyUpUsed = false;

        foreach (var room in file.Rooms) {
            for (int w = 0; w < room.PlayerFrames.Count && w < room.ScreenFrames.Count; w++) {
                ushort mask = room.PlayerFrames[w].InputBitmask;
                var screen = room.ScreenFrames[w];
                _featherShown |= PointsOffDigital(Feather(screen), Move(mask));
                _dashOnlyUpUsed |= AimAxis(Aim(screen).Y) < 0 && (mask & 4) == 0;
            }
        }
        _scanned = file;
    }

    /// <summary>
    /// Divides each stored component by 32767, so a stored 32767 maps to 1.
    /// </summary>
    private static Vector2 Aim(in ScreenFrame sf) => new Vector2(sf.AimX, sf.AimY) / 32767;
    private static Vector2 Feather(in ScreenFrame sf) => new Vector2(sf.FeatherX, sf.FeatherY) / 32767;

    /// <summary>
    /// Right wins over left and down over up when both bits are set, so a mask of 3 gives X = 1.
    /// </summary>
    private static Vector2 Move(ushort mask) => new(
        (mask & 2) != 0 ? 1 : (mask & 1) != 0 ? -1 : 0,
        (mask & 8) != 0 ? 1 : (mask & 4) != 0 ? -1 : 0);

    /// <summary>
    /// Snaps values inside the 0.25 dead zone to 0 and others to their sign, so -0.3 gives -1 and
    /// 0.2 gives 0.
    /// </summary>
    private static float AimAxis(float v) => Math.Abs(v) < AimThreshold ? 0 : Math.Sign(v);

    /// <summary>
    /// Compares unit directions. For example, feather (0.7, 0.7) against digital (1, 0) gives a
    /// distance of about 0.77, which is above 0.02, so the result is true.
    /// </summary>
    private static bool PointsOffDigital(Vector2 value, Vector2 digital) {
        if (value == Vector2.Zero) return false;
        if (digital == Vector2.Zero) return true;
        return Vector2.Distance(value.SafeNormalize(), digital.SafeNormalize()) > DirectionTolerance;
    }

    private static bool RingShown => _featherShown && !Analog;

    private static float TopBar => _dashOnlyUpUsed && !Analog ? BarHeight + BarGap : 0;

    /// <summary>
    /// Rows start 16 px right of the 116 px direction block. Four buttons give 116 + 16 + 4 * 60 - 8
    /// = 364, and the feather ring adds one more 60 px slot, making 424.
    /// </summary>
    private static float RowRightEdge(int count, bool ring) =>
        PlusSize + 16f + (count + (ring ? 1 : 0)) * (Square + Gap) - Gap;

    /// <summary>
    /// This is the wider row plus padding: 404 without the ring and 464 with it.
    /// </summary>
    private static float PanelWidth =>
        Math.Max(RowRightEdge(NormalRow.Length, RingShown),
                        RowRightEdge(DetailedRow.Length, false)) + 2 * PaddingX;

    private static float BlockBottom => PlusSize;
    private static float BottomRowTop => BlockBottom - Square;
    private static float NormalRowTop => BottomRowTop - Square - Gap;
    /// <summary>
    /// With these constants BlockTop is -4, or -8 with the top bar, which leaves room for the press
    /// bar above the normal row. PanelHeight is 14 + 120 + 14 = 148 without the top bar.
    /// </summary>
    private static float BlockTop => Math.Min(-TopBar, NormalRowTop - BarGap - BarHeight);
    private static float PanelHeight => PaddingY + (BlockBottom - BlockTop) + PaddingY;

    /// <summary>
    /// Maps a block-relative Y to the screen. With the origin at Y 100 and BlockTop -4, ScreenY(0)
    /// is 100 + 14 + 4 = 118.
    /// </summary>
    private float ScreenY(float blockY) => _origin.Y + PaddingY - BlockTop + blockY;
    private float PlusLeft => _origin.X + PaddingX;
    private float PlusTop => ScreenY(0f);
    private float RowsLeft => PlusLeft + PlusSize + 16f;

    /// <summary>
    /// Set at the start of every Render from HandleDrag, before any of the position helpers are
    /// read.
    /// </summary>
    private Vector2 _origin;

    /// <summary>
    /// The current and previous frame bitmasks. The press bar depends on the previous one.
    /// </summary>
    private ushort _mask, _prev;
    private Vector2 _aim, _feather;
    /// <summary>
    /// Holds the mouse position when a drag began and is null while no drag is active. It is
    /// static, so it outlives a panel instance.
    /// </summary>
    static Vector2? _dragStart;
    static Vector2 _dragOrigin;
    public InputPanel() {
        // TransitionUpdate and FrozenUpdate keep the panel updating during room transitions and
        // freeze frames. The fading outline component is given DrawIdle as its draw callback.
        Tag = Tags.HUD | Tags.Persistent | Tags.TransitionUpdate | Tags.FrozenUpdate;
        // Even the widest panel (464x152) fits inside this 900x220 layer.
        _idleLayer = new FadeBuffer("ranked-input-display", LayerWidth, LayerHeight, DrawIdle) { Alpha = IdleAlpha };
        Add(_idleLayer);
    }

    /// <summary>
    /// Unload must detach the same two handlers that Load attaches.
    /// </summary>
    public static void Load() {
        Everest.Events.Level.OnAfterUpdate += OnLevelAfterUpdate;
        On.Celeste.Level.Render += OnLevelRender;
    }

    public static void Unload() {
        Everest.Events.Level.OnAfterUpdate -= OnLevelAfterUpdate;
        On.Celeste.Level.Render -= OnLevelRender;
    }

    /// <summary>
    /// Adds a new panel whenever playback runs and the tracked panel is not in this level, for
    /// example after the level changes, and then points _instance at the new panel.
    /// </summary>
    private static void OnLevelAfterUpdate(Level self) {
        if (ReplayPlayer.IsPlaying && _instance?.Scene != self)
            self.Add(_instance = new InputPanel());
    }

    /// <summary>
    /// Draws the cursor after the whole level in its own sprite batch with the screen matrix, so it
    /// sits above the HUD. This happens only while this level's panel is shown and the info HUD is
    /// off.
    /// </summary>
    private static void OnLevelRender(On.Celeste.Level.orig_Render orig, Level self) {
        orig(self);
        if (_instance?.Scene != self || !Shown || ReplayPlayer.ShowInfoHud) return;

        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp,
            null, null, null, Engine.ScreenMatrix);
        Cursor.Render();
        Draw.SpriteBatch.End();
    }

    private readonly FadeBuffer _idleLayer;

    private static bool Shown =>
        CelesteRankedModule.Settings.ReplayInputDisplay != ReplayInputMode.Hidden &&
        ReplayPlayer.CurrentFile != null &&
        !ReplayPlayer.InPractice &&
        !HudVisibility.Hidden && !HudVisibility.MenuOpen && !EscMenu.IsOpen;

    private static bool Analog => CelesteRankedModule.Settings.ReplayInputDisplay == ReplayInputMode.Analog;

    /// <summary>
    /// Removes the panel once playback stops. _instance is cleared only if it still points here, so
    /// a newer panel's reference is kept.
    /// </summary>
    public override void Update() {
        base.Update();
        if (!ReplayPlayer.IsPlaying) {
            RemoveSelf();
            if (_instance == this) _instance = null;
            return;
        }
        _idleLayer.Visible = Shown;
    }

    /// <summary>
    /// The order matters: rescan, then position, then frame data, then the background box, then the
    /// components with their outline layer, and finally the live inputs over them.
    /// </summary>
    public override void Render() {
        if (!Shown) return;
        var file = ReplayPlayer.CurrentFile;
        if (file != _scanned)
            Scan(file);
        _origin = HandleDrag();
        _idleLayer.Origin = _origin;
        _mask = ReplayPlayer.CurrentPlayerFrame.InputBitmask;
        _prev = ReplayPlayer.PreviousPlayerFrame.InputBitmask;
        var screen = ReplayPlayer.CurrenScreenFrame;
        _aim = Aim(screen);
        _feather = Feather(screen);

        Draw.Rect(_origin.X, _origin.Y, PanelWidth, PanelHeight, Color.Black * BoxAlpha);
        base.Render();
        DrawLayout(false);
    }

    private void DrawIdle() => DrawLayout(true);

    /// <summary>
    /// With idle set, this draws outlines for the faded layer. Otherwise it fills in only what is
    /// held, so unheld inputs show just their outline. In analog mode the stick is drawn live only.
    /// The ring takes the slot after the last normal button, using the X that DrawButton returns.
    /// </summary>
    private void DrawLayout(bool idle) {
        if (Analog) {
            if (!idle) DrawAnalog(new Vector2(PlusLeft + PlusSize * 0.5f, PlusTop + PlusSize * 0.5f));
        } else {
            foreach (var (dir, bit) in Directions)
                DrawArrowSquare(dir, bit, idle);
        }

        float top = ScreenY(NormalRowTop), left = RowsLeft;
        foreach (var button in NormalRow)
            left = DrawButton(button, left, top, idle);
        if (RingShown)
            DrawFeatherRing(new Vector2(left + Square / 2, top + Square / 2), idle);

        left = RowsLeft;
        foreach (var button in DetailedRow)
            left = DrawButton(button, left, ScreenY(BottomRowTop), idle);
    }

    private bool IsHeld(Button button) => (_mask & button.Held) != 0 && (_mask & button.HiddenWhenHeld) == 0;

    /// <summary>
    /// Returns the next slot's left edge, 60 px further on. A button that is not held draws nothing
    /// in the live pass.
    /// </summary>
    private float DrawButton(Button button, float left, float top, bool idle) {
        string label = Dialog.Clean(button.Key);
        var center = new Vector2(left + Square / 2, top + Square / 2);

        if (idle) {
            Draw.HollowRect(left, top, Square, Square, Color.White);
            DrawLabel(label, center);
        } else if (IsHeld(button)) {
            Draw.Rect(left, top, Square, Square, Color.White);
            DrawLabel(label, center);

            if (PressedWhileHeld(button))
                Draw.Rect(left, top - BarGap - BarHeight, Square, BarHeight, Color.White);
        }

        return left + Square + Gap;
    }

    /// <summary>
    /// Needs the pressed bit now and the held bit on the previous frame. For example, jump draws
    /// its bar when the mask has 16 | 512 and the previous mask has 16.
    /// </summary>
    private bool PressedWhileHeld(Button button) =>
        button.Pressed != 0 && (_mask & button.Pressed) != 0 && (_prev & button.Held) != 0;

    private static void DrawLabel(string label, Vector2 center) {
        ActiveFont.DrawOutline(label, center, new(0.5f, 0.5f),
            Vector2.One * FitScale(label), Color.White, 1.2f, Color.Black);
    }

    /// <summary>
    /// Labels only ever shrink to fit the 36 px inner area. For example, a label measuring 100 by
    /// 20 at scale 0.45 gives a fit of 0.36, so its scale becomes 0.162.
    /// </summary>
    private static float FitScale(string label) {

        var size = ActiveFont.Measure(label) * LabelScale;
        const float limit = Square - 2 * LabelPadding;
        float fit = Math.Min(limit / size.X, limit / size.Y);

        return fit >= 1f ? LabelScale : LabelScale * fit;
    }

    /// <summary>
    /// Places the square on a 3x3 grid with a 40 px step, so left (-1, 0) lands at column 0, row 1.
    /// A bar below the square means digital input on that axis without matching aim, and a bar
    /// above means aim without matching digital input. The square is filled only when its own bit
    /// is set.
    /// </summary>
    private void DrawArrowSquare(Vector2 direction, ushort bit, bool idle) {
        var topLeft = new Vector2(PlusLeft + (direction.X + 1f) * (PlusSquare + PlusGap),
            PlusTop + (direction.Y + 1f) * (PlusSquare + PlusGap));

        if (idle) {
            Draw.HollowRect(topLeft.X, topLeft.Y, PlusSquare, PlusSquare, Color.White);
            DrawArrowGlyph(direction, topLeft, Color.White);
            return;
        }

        var digital = Move(_mask);
        bool onAxis = direction.X != 0 ? digital.X == direction.X : digital.Y == direction.Y;
        bool analog = direction.X != 0 ? AimAxis(_aim.X) == direction.X : AimAxis(_aim.Y) == direction.Y;
        if (onAxis && !analog) Draw.Rect(topLeft.X, topLeft.Y + PlusSquare + BarGap, PlusSquare, BarHeight, Color.White);
        if (analog && !onAxis) Draw.Rect(topLeft.X, topLeft.Y - BarGap - BarHeight, PlusSquare, BarHeight, Color.White);

        if ((_mask & bit) == 0) return;

        Draw.Rect(topLeft.X, topLeft.Y, PlusSquare, PlusSquare, Color.White);
        DrawArrowGlyph(direction, topLeft, Color.Black);
    }

    private static void DrawArrowGlyph(Vector2 direction, Vector2 topLeft, Color color) {
        var texture = Input.GuiDirection(direction);
        if (texture == null) return;

        // Sizes the larger side of the texture to 70% of 36, which is 25.2 px.
        float scale = PlusSquare * ArrowFill / Math.Max(texture.Width, texture.Height);
        texture.DrawCentered(topLeft + new Vector2(PlusSquare / 2), color, scale);
    }

    /// <summary>
    /// In the live pass, the ring and the dot appear only while the feather input is nonzero. The
    /// dot sits 23.6 px out from the center in the feather's direction and is scaled to 30 px wide.
    /// </summary>
    private void DrawFeatherRing(Vector2 center, bool idle) {
        if (idle) {
            Draw.Circle(center, StickRadius, Color.White, 2f, 24);
            DrawLabel(Dialog.Clean("RANKED_INPUT_FLY"), center);
            return;
        }

        if (_feather == Vector2.Zero) return;

        Draw.Circle(center, StickRadius, Color.White, 2f, 24);

        var dot = GFX.Gui["dot"];
        dot.DrawCentered(center + _feather.SafeNormalize() * (StickRadius - DotInset), Color.White, DotSize / dot.Width);
    }

    /// <summary>
    /// The radius is 58 px. The feather vector is clamped to unit length, so full deflection puts
    /// the dot on the outline.
    /// </summary>
    private void DrawAnalog(Vector2 center) {
        const float radius = PlusSize / 2;

        FillCircle(center, radius, AnalogBackground);
        Draw.Circle(center, radius, Color.White, AnalogOutline, 48);

        Vector2 dir = _feather;
        if (dir.LengthSquared() > 1f) dir.Normalize();

        GFX.Gui["dot_outline"].DrawCentered(center + dir * radius, Color.White);
    }

    private static void FillCircle(Vector2 center, float radius, Color color) {
        // This draws one 1 px strip per row. A radius of 58 takes 116 rects.
        for (float dy = -radius; dy < radius; dy += 1f) {
            // Half-width of the strip from Pythagoras: at dy 0 it is the full radius.
            float dx = MathF.Sqrt(radius * radius - dy * dy);
            Draw.Rect(center.X - dx, center.Y + dy, dx * 2, 1f, color);
        }
    }

    /// <summary>
    /// When the player is not eligible for its HUD, the panel activates and updates the cursor
    /// itself on each render.
    /// </summary>
    private static bool OwnsCursor => !ReplayPlayer.HudEligible;
    static Vector2 HandleDrag() {
        var settings = CelesteRankedModule.Settings;
        float width = PanelWidth;
        float height = PanelHeight;
        if (OwnsCursor) {
            Cursor.Activate();
            Cursor.Update();
        }

        var mouse = Cursor.Position;
        var inside = mouse.X >= settings.ReplayInputHudX
            && mouse.X <= settings.ReplayInputHudX + width
            && mouse.Y >= settings.ReplayInputHudY
            && mouse.Y <= settings.ReplayInputHudY + height;

        // A drag begins only on a fresh click that is on screen and inside the panel at its stored
        // position.
        if (Cursor.ClickPressed && Cursor.OnScreen && inside) {
            _dragStart = mouse;
            _dragOrigin = new Vector2(settings.ReplayInputHudX, settings.ReplayInputHudY);
        }

        // While the left button stays down, the position is the drag origin plus the mouse delta.
        // On release, the drag ends and the settings are saved once.
        if (_dragStart.HasValue) {
            if (MInput.Mouse.CheckLeftButton) {
                var delta = mouse - _dragStart.Value;
                settings.ReplayInputHudX = _dragOrigin.X + delta.X;
                settings.ReplayInputHudY = _dragOrigin.Y + delta.Y;
            } else {
                _dragStart = null;
                CelesteRankedModule.Instance.SaveSettings();
            }
        }
        // The clamps keep at least 60 px of the panel on a 1920x1080 screen. For a 404 px wide
        // panel, X stays within -344 to 1860.
        settings.ReplayInputHudX = Math.Clamp(settings.ReplayInputHudX, 60 - width, 1920 - 60);
        // For a panel 148 px high, Y stays within -88 to 1020.
        settings.ReplayInputHudY = Math.Clamp(settings.ReplayInputHudY, 60 - height, 1080 - 60);

        // Rounding keeps the panel on whole pixels, while the stored settings keep the unrounded
        // clamped values.
        return new Vector2(MathF.Round(settings.ReplayInputHudX), MathF.Round(settings.ReplayInputHudY));
    }
}
