// Stand-in for MMHOOK_Celeste's On.Celeste.Strawberry: the hook events the mod subscribes (MonoMod delegate shapes).
using Microsoft.Xna.Framework;
namespace On.Celeste {
    public static partial class Strawberry {
        public delegate void orig_OnCollect(global::Celeste.Strawberry self);
        public delegate void hook_OnCollect(orig_OnCollect orig, global::Celeste.Strawberry self);
        internal static hook_OnCollect _OnCollect;
        /// <summary>
        /// Here add and remove only change the backing field, while MMHOOK's add hooks the
        /// Strawberry method so the handler runs around it.
        /// </summary>
        public static event hook_OnCollect OnCollect { add => _OnCollect += value; remove => _OnCollect -= value; }
        public delegate void orig_OnPlayer(global::Celeste.Strawberry self, global::Celeste.Player player);
        public delegate void hook_OnPlayer(orig_OnPlayer orig, global::Celeste.Strawberry self, global::Celeste.Player player);
        internal static hook_OnPlayer _OnPlayer;
        public static event hook_OnPlayer OnPlayer { add => _OnPlayer += value; remove => _OnPlayer -= value; }
        public delegate void orig_ctor(global::Celeste.Strawberry self, global::Celeste.EntityData data, Vector2 offset, global::Celeste.EntityID gid);
        public delegate void hook_ctor(orig_ctor orig, global::Celeste.Strawberry self, global::Celeste.EntityData data, Vector2 offset, global::Celeste.EntityID gid);
        internal static hook_ctor _ctor;
        public static event hook_ctor ctor { add => _ctor += value; remove => _ctor -= value; }
    }
}
