/*
 * Draws a movable text panel of player state over the level during replay playback, hooked into
 * Level.Render. After the original render, it takes the current and previous player frames: from
 * the replay, or captured live once per engine frame in practice mode. It turns them into lines
 * covering position, speed, velocity, state and status flags, then draws them on a black box that
 * dims when paused or over the player. HandleInput lets the cursor drag the box, storing its
 * position in settings in 1920x1080 units. A render error is logged once, and logging resumes
 * after a render succeeds.
 */
using Celeste.Mod.CelesteRanked.Replay.Recording;
using Celeste.Mod.CelesteRanked.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using System;
using System.Collections.Generic;
using System.Text;
using TAS.EverestInterop.InfoHUD;
using TAS.Gameplay;
using TAS.Module;

namespace Celeste.Mod.CelesteRanked.Replay.Playback;

/// <summary>
/// Replay info HUD showing playback state in the TAS info layout.
/// </summary>
public static class InfoPanel {
    /// <summary>
    /// Digit count used for the Pos, Speed and Vel lines.
    /// </summary>
    internal const int Decimals = 4;
    /// <summary>
    /// Remainder of the last frame drawn; it is updated only when the panel actually renders.
    /// </summary>
    public static Vector2 CurrentRemainder { get; private set; }

    /// <summary>
    /// Load and Unload must be paired so the hook is added and removed exactly once.
    /// </summary>
    public static void Load() => On.Celeste.Level.Render += OnLevelRender;
    public static void Unload() => On.Celeste.Level.Render -= OnLevelRender;

    /// <summary>
    /// The level is always rendered first, through SafeOrigRender while playing, so the panel draws
    /// on top. The panel is skipped when not playing, when the info HUD is off or hidden, or when a
    /// menu is open.
    /// </summary>
    private static void OnLevelRender(On.Celeste.Level.orig_Render orig, Level self) {
        if (ReplayPlayer.IsPlaying) PlaybackRenderSafety.SafeOrigRender(orig, self);
        else orig(self);

        if (!ReplayPlayer.IsPlaying || !ReplayPlayer.ShowInfoHud || HudVisibility.Hidden) return;
        if (HudVisibility.MenuOpen || EscMenu.IsOpen) return;

        try {
            Render(self);
            // Clearing the flag after a successful render lets a later failure be logged again.
            _loggedRenderError = false;
        }
        catch (Exception e) {
            // Only the first failure in a run of consecutive failing frames is logged, so a
            // persistent error doesn't log every frame.
            if (!_loggedRenderError) {
                _loggedRenderError = true;
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[InfoPanel] Render failed: {e}");
            }
        }
    }

    private static string F(float v, int decimals) => v.ToString($"F{decimals}");
    private static string F(double v, int decimals) => v.ToString($"F{decimals}");
    /// <summary>
    /// Returns its input unchanged, so speeds are shown as stored in the frame.
    /// </summary>
    private static float Unit(float perSecond) => perSecond;
    private static bool _loggedRenderError;

    /// <summary>
    /// Indexed by state machine state, so the order must match the numbers in the comments. States
    /// past the end are shown as "St" plus the number.
    /// </summary>
    private static readonly string[] StateNames = {
        "StNormal",              // 0
        "StClimb",               // 1
        "StDash",                // 2
        "StSwim",                // 3
        "StBoost",               // 4
        "StRedDash",             // 5
        "StHitSquash",           // 6
        "StLaunch",              // 7
        "StPickup",              // 8
        "StDreamDash",           // 9
        "StSummitLaunch",        // 10
        "StDummy",               // 11
        "StIntroWalk",           // 12
        "StIntroJump",           // 13
        "StIntroRespawn",        // 14
        "StIntroWakeUp",         // 15
        "StBirdDashTutorial",    // 16
        "StFrozen",              // 17
        "StReflectionFall",      // 18
        "StStarFly",             // 19
        "StTempleFall",          // 20
        "StCassetteFly",         // 21
        "StAttract",             // 22
        "StIntroMoonJump",       // 23
        "StFlingBird",           // 24
        "StIntroThinkForABit",   // 25
    };

    /// <summary>
    /// Starting at ulong.MaxValue makes the first practice-mode call capture a frame.
    /// </summary>
    private static ulong _liveFrame = ulong.MaxValue;
    private static PlayerFrame _livePrev, _liveCurrent;
    private static Vector2 _lastVel;

    // In practice mode the frames are captured live, once per engine frame.
    private static (PlayerFrame current, PlayerFrame previous) Frames(Level level) {
        if (!ReplayPlayer.InPractice) return (ReplayPlayer.CurrentPlayerFrame, ReplayPlayer.PreviousPlayerFrame);
        Player? player = level.Tracker.GetEntity<Player>();
        // Several renders in one engine frame reuse one capture. Shifting current into previous
        // keeps the pair one frame apart; on the first capture, previous is still the default
        // frame.
        if (_liveFrame != Engine.FrameCounter) {
            _liveFrame = Engine.FrameCounter;
            _livePrev = _liveCurrent;
            _liveCurrent = ReplayRecorder.CaptureLive(level, player);
        }
        return (_liveCurrent, _livePrev);
    }

    private static List<string> BuildLines(PlayerFrame pf, PlayerFrame prev) {
        _ = CelesteRankedModule.Settings;
        int decimals = Decimals, speedDecimals = decimals, velDecimals = decimals;
        var texts = new List<string> {
            $"Pos:   {F(pf.ExactX, decimals)}, {F(pf.ExactY, decimals)}",
            $"Speed: {F(Unit(pf.SpeedX), speedDecimals)}, {F(Unit(pf.SpeedY), speedDecimals)}",
        };
        // Velocity is the position diff to the previous frame; while frozen the last value is held.
        Vector2 vel;
        // For example, X going from 100 to 101 while RemainderX goes from 0.2 to -0.3 gives 1 +
        // (-0.5) = 0.5 pixels per frame. That times 60 is shown as 30.
        if (pf.FreezeFrames == 0)
            _lastVel = new Vector2(pf.X - prev.X + (pf.RemainderX - prev.RemainderX),
                pf.Y - prev.Y + (pf.RemainderY - prev.RemainderY));
        vel = _lastVel * 60f;
        texts.Add($"Vel:   {F(vel.X, velDecimals)}, {F(vel.Y, velDecimals)}");
        if (pf.StateMachineState == Player.StStarFly) {
            // Atan2 gives degrees with Y pointing down, and the next line rotates this so 0 is
            // straight up and angles run clockwise. Right (1,0) gives 90, down (0,1) gives 180,
            // and up-left (-1,-1) gives -135 + 450 = 315.
            double flyAngle = 180.0 / Math.PI * Math.Atan2(vel.Y, vel.X);
            flyAngle = flyAngle < -90.01 ? 450 + flyAngle : 90 + flyAngle;
            texts.Add($"Fly:   {F(vel.Length(), velDecimals)}, {F(flyAngle, 5)}°");
        }
        if (pf.RetainFrames > 0) {
            texts.Add($"Retained({pf.RetainFrames}): {F(Unit(pf.RetainedSpeed), speedDecimals)}");
        }
        if (pf.LiftFrames > 0) {
            texts.Add($"LiftBoost({pf.LiftFrames}): {F(Unit(pf.LiftBoostX), speedDecimals)}, {F(Unit(pf.LiftBoostY), speedDecimals)}");
        }

        // A state past the table, such as 30, is shown as "St30".
        string stateName = pf.StateMachineState < StateNames.Length
            ? StateNames[pf.StateMachineState]
            : $"St{pf.StateMachineState}";
        var stamina = new StringBuilder();
        // Stamina with two decimals, wall contact flags and the state name share one line.
        stamina.Append($"Stamina: {pf.Stamina:F2} ");
        if (pf.Has(StatusBit.WallRight)) stamina.Append("Wall-R ");
        if (pf.Has(StatusBit.WallLeft)) stamina.Append("Wall-L ");
        stamina.Append(stateName);
        texts.Add(stamina.ToString());

        // Flag and dash cooldown lines appear only when the frame carries status data.
        if (pf.HasStatus) {
            var flags = new List<string>();
            if (pf.FreezeFrames > 0) flags.Add($"Frozen({pf.FreezeFrames})");
            // Dash, coyote, jump, fall and force-move flags are shown only while in control;
            // otherwise a single NoControl flag is shown, with its frame count when one is known.
            if (pf.Has(StatusBit.InControl)) {
                if (pf.Has(StatusBit.CanDash)) flags.Add("CanDash");
                if (pf.CoyoteFrames > 0) flags.Add($"Coyote({pf.CoyoteFrames})");
                if (pf.JumpFrames > 0) flags.Add($"Jump({pf.JumpFrames})");
                if (pf.StateMachineState == Player.StNormal) {
                    // MaxFall is shown in the normal state when falling or holding slow fall. The
                    // 0.## format drops trailing zeros, so 160 stays "160".
                    if (pf.SpeedY > 0 || pf.Has(StatusBit.HoldingSlowFall)) flags.Add($"MaxFall({Unit(pf.MaxFall):0.##})");
                }
                // The direction letter comes from the sign of ForceMoveDir: R, L or N for zero.
                if (pf.ForceMoveFrames > 0) flags.Add($"ForceMove{(pf.ForceMoveDir > 0 ? "R" : pf.ForceMoveDir < 0 ? "L" : "N")}({pf.ForceMoveFrames})");
            }
            else
                flags.Add(pf.NoControlFrames > 0 ? $"NoControl({pf.NoControlFrames})" : "NoControl");

            if (pf.Has(StatusBit.Dying)) flags.Add("CantPause");
            if (pf.Has(StatusBit.Dead)) flags.Add("Dead");
            if (pf.Has(StatusBit.InCutscene)) flags.Add("Cutscene");
            if (pf.Has(StatusBit.CanGrabHoldable)) flags.Add("Grab");
            // An empty flag list adds no line.
            if (flags.Count > 0) texts.Add(string.Join(" ", flags));
            if (pf.DashCooldownFrames > 0) texts.Add($"DashCD({pf.DashCooldownFrames})");
        }

        return texts;
    }

    private static void Render(Level level) {
        var settings = CelesteRankedModule.Settings;

        (PlayerFrame pf, PlayerFrame prev) = Frames(level);
        CurrentRemainder = new Vector2(pf.RemainderX, pf.RemainderY);

        List<string> lines = BuildLines(pf, prev);
        string text = string.Join("\n", lines);

        // Everything scales with view width against 320. At 1920 wide, screenScale is 6 and
        // padding is 12 pixels.
        float screenScale = Engine.ViewWidth / 320f;
        float padding = 2f * screenScale;
        float textScale = 0.15f * screenScale * TasSettings.InfoTextSize / 10f;
        float transparency = TasSettings.InfoOpacity / 10f;
        float fullyTransparentPercent = 1f;

        Vector2 size = JetBrainsMonoFont.Measure(text) * textScale;
        // InfoSubPixelIndicator may enlarge the measured text size before the background is sized
        // from it; its indicator is later drawn at the background's bottom edge.
        size = InfoSubPixelIndicator.TryExpandSize(size, padding);

        Vector2 panelPos = new(settings.ReplayInfoHudX, settings.ReplayInfoHudY);
        Vector2 bgSize = new(size.X + padding * 2f, size.Y + padding * 2f);

        // Settings store the panel in 1920-wide units. The pixel size is converted into those
        // units for HandleInput, and the result is converted back; at a 960-wide view, a 100-pixel
        // panel is 200 units.
        float ssXPerScreenX = Engine.ViewWidth / 1920f;
        Vector2 position = HandleInput(panelPos, bgSize.X / ssXPerScreenX, bgSize.Y / ssXPerScreenX) * ssXPerScreenX;
        TasSettings.InfoPosition = position;
        Rectangle bg = new((int)position.X, (int)position.Y, (int)bgSize.X, (int)bgSize.Y);

        // Dimming applies when masked opacity is below 10 and either the game is paused (unless
        // the journal button is held) or the panel overlaps the player. Both the box and the text
        // then use the product; opacity 8 and masked 5 give 0.4.
        if (TasSettings.InfoMaskedOpacity < 10 && ((level.Paused && !Input.MenuJournal.Check) || CoversPlayer(level, pf, bg))) {
            transparency *= TasSettings.InfoMaskedOpacity / 10f;
            fullyTransparentPercent = transparency;
        }

        // The panel is drawn in untransformed view pixels, and the cursor is drawn in a second
        // batch with the screen matrix.
        Draw.SpriteBatch.Begin();
        Draw.Rect(bg, Color.Black * transparency);
        InfoSubPixelIndicator.DrawIndicator(bg.Bottom, padding, fullyTransparentPercent);
        JetBrainsMonoFont.Draw(
            text,
            new Vector2(position.X + padding, position.Y + padding),
            Vector2.Zero,
            new Vector2(textScale),
            Color.White * fullyTransparentPercent);
        Draw.SpriteBatch.End();

        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, null, null, Engine.ScreenMatrix);
        Cursor.Render();
        Draw.SpriteBatch.End();
    }

    // Player box in screen coordinates, tested against the panel rectangle.
    private static bool CoversPlayer(Level level, PlayerFrame pf, Rectangle bgRect) {
        // The player box is 8 pixels wide, 11 tall (6 when ducking), and ends at Y. It maps world
        // to screen and scales from Engine.Width to the view width. Min and Abs keep the rectangle
        // valid if the mapping reverses an axis.
        float playerTopValue = pf.Y - (pf.Ducking != 0 ? 6 : 11);
        Vector2 topLeft = level.WorldToScreen(new Vector2(pf.X - 4, playerTopValue)) / Engine.Width * Engine.ViewWidth;
        Vector2 bottomRight = level.WorldToScreen(new Vector2(pf.X + 4, pf.Y)) / Engine.Width * Engine.ViewWidth;
        Rectangle player = new((int)Math.Min(topLeft.X, bottomRight.X), (int)Math.Min(topLeft.Y, bottomRight.Y),
            (int)Math.Abs(topLeft.X - bottomRight.X), (int)Math.Abs(topLeft.Y - bottomRight.Y));
        return player.Intersects(bgRect);
    }

    /// <summary>
    /// The panel activates and updates the cursor itself only when the replay HUD is not eligible.
    /// </summary>
    private static bool OwnsCursor => !ReplayPlayer.HudEligible;

    /// <summary>
    /// _dragStart is null when no drag is active; _dragOrigin is the panel position when the drag
    /// began.
    /// </summary>
    private static Vector2? _dragStart;
    private static Vector2 _dragOrigin;

    private static Vector2 HandleInput(Vector2 panelPos, float w, float h) {
        var settings = CelesteRankedModule.Settings;

        if (OwnsCursor) {
            Cursor.Activate();
            Cursor.Update();
        }

        Vector2 mousePos = Cursor.Position;
        bool mouseInside = mousePos.X >= panelPos.X && mousePos.X <= panelPos.X + w
            && mousePos.Y >= panelPos.Y && mousePos.Y <= panelPos.Y + h;

        // A drag starts only on a click pressed while the cursor is on screen and inside the
        // panel, tested in the same units as panelPos.
        if (Cursor.ClickPressed && Cursor.OnScreen && mouseInside) {
            _dragStart = mousePos;
            _dragOrigin = new Vector2(settings.ReplayInfoHudX, settings.ReplayInfoHudY);
        }

        // The drag follows the cursor while the left button is held, even outside the panel.
        // Settings are saved once, on release.
        if (_dragStart.HasValue) {
            if (Monocle.MInput.Mouse.CheckLeftButton) {
                Vector2 delta = mousePos - _dragStart.Value;
                settings.ReplayInfoHudX = _dragOrigin.X + delta.X;
                settings.ReplayInfoHudY = _dragOrigin.Y + delta.Y;
            } else {
                _dragStart = null;
                CelesteRankedModule.Instance.SaveSettings();
            }
        }

        // The clamp keeps at least 60 units of the panel on screen. With w = 300, X stays within
        // -240 to 1860.
        settings.ReplayInfoHudX = Math.Clamp(settings.ReplayInfoHudX, 60f - w, 1920f - 60f);
        settings.ReplayInfoHudY = Math.Clamp(settings.ReplayInfoHudY, 60f - h, 1080f - 60f);
        // The stored position keeps its fraction, but the returned one is rounded to whole units.
        return new Vector2(MathF.Round(settings.ReplayInfoHudX), MathF.Round(settings.ReplayInfoHudY));
    }
}
