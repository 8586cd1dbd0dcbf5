/*
 * Copies one recorded frame's screen effects and camera values onto the live level and the effect
 * statics, or resets them to neutral values when playback ends.
 */
using System.Runtime.CompilerServices;
using Celeste;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteRanked.Replay.Playback;

internal static class ScreenState
{
    // Effect statics and level camera state restored from a recorded frame.
    public static void Apply(Level level, in ScreenFrame s, PlayerPuppet puppet)
    {
        Distort.Anxiety = s.Anxiety;
        Distort.AnxietyOrigin = new Vector2(s.AnxietyOriginX, s.AnxietyOriginY);
        Glitch.Value = s.Glitch;

        level.Zoom = s.Zoom;
        level.ZoomTarget = s.ZoomTarget;
        level.ZoomFocusPoint = new Vector2(s.ZoomFocusX, s.ZoomFocusY);
        level.ScreenPadding = s.ScreenPadding;
        level.ShakeVector = new Vector2(s.ShakeX, s.ShakeY);
        level.flash = s.Flash;
        // The channels are cast to int, so Color's 0–255 integer constructor is used.
        level.flashColor = new Color((int)s.FlashR, (int)s.FlashG, (int)s.FlashB);

        // A missing puppet skips only the sprite rotation, and the rest of the frame still
        // applies.
        if (puppet != null)
            puppet.Sprite.Rotation = s.SpriteRotation;
    }

    public static void Reset(Level level)
    {
        Distort.Anxiety = 0f;
        Distort.AnxietyOrigin = Vector2.Zero;
        Glitch.Value = 0f;
        // The effect statics are cleared even without a level; only the camera fields need one.
        if (level == null)
            return;
        level.Zoom = 1f;
        level.ZoomTarget = 1f;
        level.ScreenPadding = 0f;
        level.ShakeVector = Vector2.Zero;
        level.flash = 0f;
    }
}
