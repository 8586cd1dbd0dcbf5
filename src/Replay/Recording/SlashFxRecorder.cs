/*
 * Hooks SlashFx.Burst so that, while ReplayRecorder.IsRecording, each burst's position and
 * direction are reported before the original burst runs. Load and Unload add and remove the hook.
 */
using Celeste;

namespace Celeste.Mod.CelesteRanked.Replay.Recording;

/// <summary>records SlashFx bursts during gameplay so playback can reproduce them</summary>
public static class SlashFxRecorder
{
    public static void Load()
    {
        On.Celeste.SlashFx.Burst += OnBurst;
    }

    public static void Unload()
    {
        On.Celeste.SlashFx.Burst -= OnBurst;
    }

    private static SlashFx OnBurst(On.Celeste.SlashFx.orig_Burst orig,
        Microsoft.Xna.Framework.Vector2 position, float direction)
    {
        if (ReplayRecorder.IsRecording)
        {
            RecorderSafety.TryRecord("slash fx", () =>
                ReplayRecorder.OnSlashFx(position, direction));
        }
        return orig(position, direction);
    }
}
