/*
 * Hooks SpeedRing.Init so that, while ReplayRecorder.IsRecording, each ring's position, angle and
 * color are reported before the original Init runs. The original's result is returned unchanged,
 * and Load and Unload add and remove the hook.
 */
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteRanked.Replay.Recording;

/// <summary>records SpeedRing Init calls during gameplay</summary>
public static class SpeedRingRecorder
{
    public static void Load()
    {
        On.Celeste.SpeedRing.Init += OnInit;
    }

    public static void Unload()
    {
        On.Celeste.SpeedRing.Init -= OnInit;
    }

    private static SpeedRing OnInit(On.Celeste.SpeedRing.orig_Init orig, SpeedRing self,
        Vector2 position, float angle, Color color)
    {
        if (ReplayRecorder.IsRecording)
        {
            RecorderSafety.TryRecord("speed ring", () =>
                ReplayRecorder.OnSpeedRing(position, angle, color));
        }
        return orig(self, position, angle, color);
    }
}
