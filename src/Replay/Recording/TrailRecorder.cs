/*
 * Hooks TrailManager.Add so that, while recording, each trail's position, scale, color, depth and
 * duration go to ReplayRecorder before the game adds the trail. The sprite, hair and update flags
 * are not recorded.
 */
using Monocle;
using Celeste;

namespace Celeste.Mod.CelesteRanked.Replay.Recording;

/// <summary>records every TrailManager.Add call during gameplay, skipping sprites owned by our own
///puppet entities</summary>
public static class TrailRecorder
{
    public static void Load()
    {
        On.Celeste.TrailManager.Add_Vector2_Image_PlayerHair_Vector2_Color_int_float_bool_bool += OnAdd;
    }

    public static void Unload()
    {
        On.Celeste.TrailManager.Add_Vector2_Image_PlayerHair_Vector2_Color_int_float_bool_bool -= OnAdd;
    }

    private static TrailManager.Snapshot OnAdd(On.Celeste.TrailManager.orig_Add_Vector2_Image_PlayerHair_Vector2_Color_int_float_bool_bool orig,
        Microsoft.Xna.Framework.Vector2 position, Monocle.Image sprite, PlayerHair hair,
        Microsoft.Xna.Framework.Vector2 scale, Microsoft.Xna.Framework.Color color,
        int depth, float duration, bool frozenUpdate, bool useRawDeltaTime)
    {
        // A null sprite yields a null Entity, which is not a PlayerPuppet, so trails without a
        // sprite are still recorded. Only trails whose sprite belongs to a PlayerPuppet are
        // skipped.
        if (ReplayRecorder.IsRecording && sprite?.Entity is not global::Celeste.Mod.CelesteRanked.Replay.Playback.PlayerPuppet)
        {
            RecorderSafety.TryRecord("trail", () =>
                ReplayRecorder.OnTrail(position, scale, color, depth, duration));
        }
        return orig(position, sprite, hair, scale, color, depth, duration, frozenUpdate, useRawDeltaTime);
    }
}
