// Stand-in for MMHOOK_Celeste's On.Celeste.HeartGem: the hook events the mod subscribes (MonoMod delegate shapes).
using Microsoft.Xna.Framework;
namespace On.Celeste {
    public static partial class HeartGem {
        public delegate void orig_Collect(global::Celeste.HeartGem self, global::Celeste.Player player);
        public delegate void hook_Collect(orig_Collect orig, global::Celeste.HeartGem self, global::Celeste.Player player);
        internal static hook_Collect _Collect;
        /// <summary>
        /// This only stores the handler in _Collect. MMHOOK's add detours HeartGem.Collect so the
        /// handler runs instead.
        /// </summary>
        public static event hook_Collect Collect { add => _Collect += value; remove => _Collect -= value; }
        public delegate void orig_ctor_EntityData_Vector2(global::Celeste.HeartGem self, global::Celeste.EntityData data, Vector2 offset);
        public delegate void hook_ctor_EntityData_Vector2(orig_ctor_EntityData_Vector2 orig, global::Celeste.HeartGem self, global::Celeste.EntityData data, Vector2 offset);
        internal static hook_ctor_EntityData_Vector2 _ctor_EntityData_Vector2;
        public static event hook_ctor_EntityData_Vector2 ctor_EntityData_Vector2 { add => _ctor_EntityData_Vector2 += value; remove => _ctor_EntityData_Vector2 -= value; }
    }
}
