/*
 * Hooks the two Dust burst helpers and the generic ParticleSystem.Emit so that dust-like bursts
 * become replay events. Each hook first hands position, direction and count to
 * ReplayRecorder.OnDust through RecorderSafety.TryRecord, then runs the original, so a throwing
 * recorder still lets the live particles appear. The foreground flag tells ordinary Dust.Burst
 * calls apart from BurstFG ones. Only emits of the three MoveBlock particle types are recorded
 * from Emit; any other emit passes straight through unrecorded. Load and Unload must stay paired
 * so that each hook is added and removed once.
 */
using Monocle;

namespace Celeste.Mod.CelesteRanked.Replay.Recording
{
    public static class DustRecorder
    {
        public static void Load()
        {
            // Burst is hooked by its full overload signature, so only this overload of Dust.Burst
            // is intercepted.
            On.Celeste.Dust.Burst_Vector2_float_int_ParticleType += OnBurst;
            On.Celeste.Dust.BurstFG += OnBurstFG;
            On.Monocle.ParticleSystem.Emit_ParticleType_int_Vector2_Vector2_float += OnParticleEmit;
        }

        public static void Unload()
        {
            // Removing the same method groups that Load added detaches exactly those handlers;
            // calling Unload without Load has nothing to remove.
            On.Celeste.Dust.Burst_Vector2_float_int_ParticleType -= OnBurst;
            On.Celeste.Dust.BurstFG -= OnBurstFG;
            On.Monocle.ParticleSystem.Emit_ParticleType_int_Vector2_Vector2_float -= OnParticleEmit;
        }

        private static void OnBurst(On.Celeste.Dust.orig_Burst_Vector2_float_int_ParticleType orig, Microsoft.Xna.Framework.Vector2 position, float direction, int count, Monocle.ParticleType particleType)
        {
            RecorderSafety.TryRecord("dust burst", () =>
                ReplayRecorder.OnDust(position, direction, count, false));
            // The record step runs before orig, so the event is logged even if the original burst
            // throws afterwards.
            orig.Invoke(position, direction, count, particleType);
        }

        private static void OnBurstFG(On.Celeste.Dust.orig_BurstFG orig, Microsoft.Xna.Framework.Vector2 position, float direction, int count, float range, ParticleType particleType)
        {
            // BurstFG is reported with the foreground flag set to true; its range and particle
            // type are not passed to the recorder.
            RecorderSafety.TryRecord("dust burst (fg)", () =>
                ReplayRecorder.OnDust(position, direction, count, true));
            orig.Invoke(position, direction, count, range, particleType);
        }

        /// <summary>
        /// MoveBlock particles (activate, break, move) are fired through Emit()
        /// They are not proper Dust particles but close enough for usage
        /// </summary>
        private static void OnParticleEmit(On.Monocle.ParticleSystem.orig_Emit_ParticleType_int_Vector2_Vector2_float orig,
            ParticleSystem self, Monocle.ParticleType type, int amount, Microsoft.Xna.Framework.Vector2 position, Microsoft.Xna.Framework.Vector2 positionRange, float direction)
        {
            // These are reference comparisons against the static MoveBlock particle types, so a
            // ParticleType that is equal in content but a different instance is not matched.
            if (type == global::Celeste.MoveBlock.P_Activate ||
                type == global::Celeste.MoveBlock.P_Break ||
                type == global::Celeste.MoveBlock.P_Move)
            {
                RecorderSafety.TryRecord("MoveBlock particle emit", () =>
                    ReplayRecorder.OnDust(position, direction, amount, false));
            }

            orig.Invoke(self, type, amount, position, positionRange, direction);
        }
    }
}
