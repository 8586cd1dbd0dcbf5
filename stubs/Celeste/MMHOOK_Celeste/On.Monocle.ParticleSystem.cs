// Stand-in for MMHOOK_Celeste's On.Monocle.ParticleSystem: the hook events the mod subscribes (MonoMod delegate shapes).
using Microsoft.Xna.Framework;
namespace On.Monocle {
    public static partial class ParticleSystem {
        public delegate void orig_Emit_ParticleType_int_Vector2_Vector2_float(global::Monocle.ParticleSystem self, global::Monocle.ParticleType type, int amount, Vector2 position, Vector2 positionRange, float direction);
        public delegate void hook_Emit_ParticleType_int_Vector2_Vector2_float(orig_Emit_ParticleType_int_Vector2_Vector2_float orig, global::Monocle.ParticleSystem self, global::Monocle.ParticleType type, int amount, Vector2 position, Vector2 positionRange, float direction);
        internal static hook_Emit_ParticleType_int_Vector2_Vector2_float _Emit_ParticleType_int_Vector2_Vector2_float;
        /// <summary>
        /// Only stored in the static field; MMHOOK's add detours this Emit overload so the handler
        /// runs instead.
        /// </summary>
        public static event hook_Emit_ParticleType_int_Vector2_Vector2_float Emit_ParticleType_int_Vector2_Vector2_float { add => _Emit_ParticleType_int_Vector2_Vector2_float += value; remove => _Emit_ParticleType_int_Vector2_Vector2_float -= value; }
    }
}
