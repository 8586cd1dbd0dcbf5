// Stand-in for MMHOOK_Celeste's On.Celeste.Dust: the hook events the mod subscribes (MonoMod delegate shapes).
using Microsoft.Xna.Framework;
using Monocle;
namespace On.Celeste {
    public static partial class Dust {
        public delegate void orig_BurstFG(Vector2 position, float direction, int count, float range, ParticleType particleType);
        public delegate void hook_BurstFG(orig_BurstFG orig, Vector2 position, float direction, int count, float range, ParticleType particleType);
        internal static hook_BurstFG _BurstFG;
        /// <summary>
        /// This only stores the handler in _BurstFG, and nothing invokes it. MMHOOK's add detours
        /// Dust.BurstFG so the handler runs instead.
        /// </summary>
        public static event hook_BurstFG BurstFG { add => _BurstFG += value; remove => _BurstFG -= value; }
        public delegate void orig_Burst_Vector2_float_int_ParticleType(Vector2 position, float direction, int count, ParticleType particleType);
        public delegate void hook_Burst_Vector2_float_int_ParticleType(orig_Burst_Vector2_float_int_ParticleType orig, Vector2 position, float direction, int count, ParticleType particleType);
        internal static hook_Burst_Vector2_float_int_ParticleType _Burst_Vector2_float_int_ParticleType;
        public static event hook_Burst_Vector2_float_int_ParticleType Burst_Vector2_float_int_ParticleType { add => _Burst_Vector2_float_int_ParticleType += value; remove => _Burst_Vector2_float_int_ParticleType -= value; }
    }
}
