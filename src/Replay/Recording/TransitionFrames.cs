using System;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.Replay.Recording;

/// <summary>
///Counts how many frames a room change will spend before the new room takes over, so
///playback can hold the old level for exactly that many frames. The transition event fires
///while the level being left is still the one it reads.
/// </summary>
internal static class TransitionFrames
{
    /// <summary>
    /// int.MaxValue means the length could not be counted. It is never decremented, so it stays in
    /// place until the next transition.
    /// </summary>
    public static int Remaining { get; private set; }

    public static void Load()
    {
        Everest.Events.Level.OnTransitionTo += OnTransitionTo;
        Everest.Events.Level.OnAfterUpdate += OnLevelAfterUpdate;
    }

    public static void Unload()
    {
        Everest.Events.Level.OnTransitionTo -= OnTransitionTo;
        Everest.Events.Level.OnAfterUpdate -= OnLevelAfterUpdate;
    }

    private static void OnTransitionTo(Level level, LevelData next, Vector2 direction) =>
        Remaining = Count(level, next);

    private static void OnLevelAfterUpdate(Level self)
    {
        // Counts down once per level update after the transition event.
        if (Remaining > 0 && Remaining != int.MaxValue) Remaining--;
    }

    //a swap into or out of a dark room eases the lighting first, then the transition
    //duration is counted in ticks, plus one for the handoff frame
    private static int Count(Level level, LevelData next)
    {
        int frames = 0;
        Session session = level.Session;
        bool useDarkRoom = next.Dark && !session.GetFlag("ignore_darkness_" + next.Name);
        float from = level.Lighting.Alpha;
        float lighting = from;
        float to = useDarkRoom ? session.DarkRoomAlpha : level.BaseLightingAlpha + session.LightingAlphaAdd;
        // Lighting only eases when either end is at or past the dark-room alpha. Example: 0.3 to
        // 0.75 in steps of 2/60 is 0.45 / 0.0333, giving 14 frames.
        if (lighting >= session.DarkRoomAlpha || to >= session.DarkRoomAlpha)
        {
            // Approach stops exactly on the target, so the epsilon only guards against float
            // noise.
            while (Math.Abs(lighting - to) > 1E-06f)
            {
                // A zero DeltaTime never moves the lighting, so the length can't be counted.
                if (Engine.DeltaTime <= 0f) return int.MaxValue;
                lighting = Calc.Approach(lighting, to, 2f * Engine.DeltaTime);
                frames++;
            }
        }
        if (level.NextTransitionDuration <= 0f) return frames + 1;

        // Example: 0.65 s at a DeltaTime of 1/60 is 39 ticks, plus the lighting frames and one
        // more. A zero DeltaTime gives infinity here.
        float ticks = MathF.Ceiling(level.NextTransitionDuration / Engine.DeltaTime);
        if (float.IsInfinity(ticks) || float.IsNaN(ticks)) return int.MaxValue;
        return frames + (int)ticks + 1;
    }
}
