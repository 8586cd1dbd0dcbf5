// Stand-in for MMHOOK_Celeste's On.Celeste.CrushBlock: the hook events the mod subscribes (MonoMod delegate shapes).
using Microsoft.Xna.Framework;
using Monocle;
namespace On.Celeste {
    public static partial class CrushBlock {
        public delegate void orig_Added(global::Celeste.CrushBlock self, Scene scene);
        public delegate void hook_Added(orig_Added orig, global::Celeste.CrushBlock self, Scene scene);
        internal static hook_Added _Added;
        /// <summary>
        /// This only stores the handler in _Added, and nothing invokes it. MMHOOK's add detours
        /// CrushBlock.Added so the handler runs instead.
        /// </summary>
        public static event hook_Added Added { add => _Added += value; remove => _Added -= value; }
        public delegate void orig_Attack(global::Celeste.CrushBlock self, Vector2 direction);
        public delegate void hook_Attack(orig_Attack orig, global::Celeste.CrushBlock self, Vector2 direction);
        internal static hook_Attack _Attack;
        public static event hook_Attack Attack { add => _Attack += value; remove => _Attack -= value; }
        public delegate bool orig_CanActivate(global::Celeste.CrushBlock self, Vector2 direction);
        public delegate bool hook_CanActivate(orig_CanActivate orig, global::Celeste.CrushBlock self, Vector2 direction);
        internal static hook_CanActivate _CanActivate;
        public static event hook_CanActivate CanActivate { add => _CanActivate += value; remove => _CanActivate -= value; }
    }
}
