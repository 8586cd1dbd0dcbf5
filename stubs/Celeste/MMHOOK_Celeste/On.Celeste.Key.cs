// Stand-in for MMHOOK_Celeste's On.Celeste.Key: the hook events the mod subscribes (MonoMod delegate shapes).
using Microsoft.Xna.Framework;
namespace On.Celeste {
    public static partial class Key {
        public delegate void orig_OnPlayer(global::Celeste.Key self, global::Celeste.Player player);
        public delegate void hook_OnPlayer(orig_OnPlayer orig, global::Celeste.Key self, global::Celeste.Player player);
        internal static hook_OnPlayer _OnPlayer;
        /// <summary>
        /// This only stores the handler in _OnPlayer, and nothing invokes it. MMHOOK's add detours
        /// Key.OnPlayer so the handler runs instead.
        /// </summary>
        public static event hook_OnPlayer OnPlayer { add => _OnPlayer += value; remove => _OnPlayer -= value; }
        public delegate void orig_ctor_EntityData_Vector2_EntityID(global::Celeste.Key self, global::Celeste.EntityData data, Vector2 offset, global::Celeste.EntityID id);
        public delegate void hook_ctor_EntityData_Vector2_EntityID(orig_ctor_EntityData_Vector2_EntityID orig, global::Celeste.Key self, global::Celeste.EntityData data, Vector2 offset, global::Celeste.EntityID id);
        internal static hook_ctor_EntityData_Vector2_EntityID _ctor_EntityData_Vector2_EntityID;
        public static event hook_ctor_EntityData_Vector2_EntityID ctor_EntityData_Vector2_EntityID { add => _ctor_EntityData_Vector2_EntityID += value; remove => _ctor_EntityData_Vector2_EntityID -= value; }
    }
}
