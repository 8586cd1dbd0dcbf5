using System;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Match;
using Microsoft.Xna.Framework;
using MonoMod.Utils;
using Monocle;
using Celeste;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.UI;

namespace Celeste.Mod.CelesteRanked.UI;

// Runtime state lives here
public static class Cursor
{
    /// Frames during which clicks are ignored after the window regains focus.
    private const int RefocusGraceFrames = 10;

    private static int _refocusGrace;
    public static bool Active { get; private set; }
    public static Vector2 Position { get; private set; } = new Vector2(960f, 540f);

    /// <summary>
    /// Starts at MaxValue so the first Update is not taken as a repeat of the current frame.
    /// </summary>
    private static ulong _lastUpdateFrame = ulong.MaxValue;

    private const string PortraitIdle = "madeline/normal00";
    private const string PortraitPressed = "madeline/normal02";
    private const float PortraitHeight = 40f;

    // Where the portrait hangs off the pointer, fractions of its own size
    private static readonly Vector2 PortraitJustify = new Vector2(0.22f, 0.18f);

    public static void Activate()
    {
        // The pointer jumps to the mouse only when newly activated. Re-activating keeps its
        // current position.
        if (!Active)
            Position = MInput.Mouse.Position;
        Active = true;
    }

    public static void Deactivate() => Active = false;

    public static void Update()
    {
        if (!Active || !Engine.Instance.IsActive)
            return;
        // Once per frame
        if (_lastUpdateFrame == Engine.FrameCounter)
            return;
        _lastUpdateFrame = Engine.FrameCounter;
        // Only follow the mouse when it actually moved
        if (MInput.Mouse.WasMoved)
            Position = MInput.Mouse.Position;
    }

    public static bool IsHovering(Rectangle rect) =>
        Active && OnScreen && rect.Contains((int)Position.X, (int)Position.Y);


    /// The window is focused and the pointer lies within the 1920x1080 screen area
    public static bool OnScreen =>
        Engine.Instance.IsActive && Position.X >= 0f && Position.X <= 1920f && Position.Y >= 0f && Position.Y <= 1080f;

    public static bool Clicked(Rectangle rect) => IsHovering(rect) && ConfirmPressed;

    /// Call once per frame. Ages the click grace after the window regains focus
    public static void PollFocus()
    {
        // While unfocused, the grace is held at 10. It then counts down one per frame, so the
        // click that refocuses the window is not taken as a press.
        if (!Engine.Instance.IsActive)
            _refocusGrace = RefocusGraceFrames;
        else if (_refocusGrace > 0)
            _refocusGrace--;
    }

    /// A fresh left-click, but only while the window is focused.
    public static bool ClickPressed => _refocusGrace == 0 && MInput.Mouse.PressedLeftButton;

    public static bool ConfirmPressed => OnScreen && ClickPressed;

    /// The Madeline portrait at the pointer, with another expression while the left button is held
    public static void Render()
    {
        if (!Active)
            return;
        Vector2 pos = Position;
        string portrait = MInput.Mouse.CheckLeftButton ? PortraitPressed : PortraitIdle;
        // If the portrait is missing, nothing is drawn.
        if (GFX.Portraits != null && GFX.Portraits.Has(portrait))
        {
            var texture = GFX.Portraits[portrait];
            // Scaled so the portrait is always 40 px tall whatever the texture size, and mirrored.
            texture.DrawJustified(pos, PortraitJustify, Color.White,
                PortraitHeight / texture.Height, 0f, Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally);
            return;
        }
    }
}
