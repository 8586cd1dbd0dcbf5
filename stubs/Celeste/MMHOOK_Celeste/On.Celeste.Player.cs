// Stand-in for MMHOOK_Celeste's On.Celeste.Player: the hook events the mod subscribes (MonoMod delegate shapes).
using Microsoft.Xna.Framework;
using Monocle;
namespace On.Celeste {
    public static partial class Player {
        public delegate void orig_Added(global::Celeste.Player self, Scene scene);
        public delegate void hook_Added(orig_Added orig, global::Celeste.Player self, Scene scene);
        internal static hook_Added _Added;
        /// <summary>
        /// Adding only stores the handler in _Added, and nothing here invokes it. MMHOOK's add
        /// detours Player.Added so the handler runs in its place with orig.
        /// </summary>
        public static event hook_Added Added { add => _Added += value; remove => _Added -= value; }
        public delegate void orig_DebugRender(global::Celeste.Player self, Camera camera);
        public delegate void hook_DebugRender(orig_DebugRender orig, global::Celeste.Player self, Camera camera);
        internal static hook_DebugRender _DebugRender;
        public static event hook_DebugRender DebugRender { add => _DebugRender += value; remove => _DebugRender -= value; }
        public delegate bool orig_DreamDashedIntoSolid(global::Celeste.Player self);
        public delegate bool hook_DreamDashedIntoSolid(orig_DreamDashedIntoSolid orig, global::Celeste.Player self);
        internal static hook_DreamDashedIntoSolid _DreamDashedIntoSolid;
        public static event hook_DreamDashedIntoSolid DreamDashedIntoSolid { add => _DreamDashedIntoSolid += value; remove => _DreamDashedIntoSolid -= value; }
        public delegate int orig_SummitLaunchUpdate(global::Celeste.Player self);
        public delegate int hook_SummitLaunchUpdate(orig_SummitLaunchUpdate orig, global::Celeste.Player self);
        internal static hook_SummitLaunchUpdate _SummitLaunchUpdate;
        public static event hook_SummitLaunchUpdate SummitLaunchUpdate { add => _SummitLaunchUpdate += value; remove => _SummitLaunchUpdate -= value; }
        public delegate bool orig_TransitionTo(global::Celeste.Player self, Vector2 target, Vector2 direction);
        public delegate bool hook_TransitionTo(orig_TransitionTo orig, global::Celeste.Player self, Vector2 target, Vector2 direction);
        internal static hook_TransitionTo _TransitionTo;
        public static event hook_TransitionTo TransitionTo { add => _TransitionTo += value; remove => _TransitionTo -= value; }
        public delegate void orig_Update(global::Celeste.Player self);
        public delegate void hook_Update(orig_Update orig, global::Celeste.Player self);
        internal static hook_Update _Update;
        public static event hook_Update Update { add => _Update += value; remove => _Update -= value; }
        public delegate bool orig_UseRefill(global::Celeste.Player self, bool twoDashes);
        public delegate bool hook_UseRefill(orig_UseRefill orig, global::Celeste.Player self, bool twoDashes);
        internal static hook_UseRefill _UseRefill;
        public static event hook_UseRefill UseRefill { add => _UseRefill += value; remove => _UseRefill -= value; }
        public delegate bool orig_WallJumpCheck(global::Celeste.Player self, int dir);
        public delegate bool hook_WallJumpCheck(orig_WallJumpCheck orig, global::Celeste.Player self, int dir);
        internal static hook_WallJumpCheck _WallJumpCheck;
        /// <summary>
        /// Removing here only drops the handler from _WallJumpCheck, while in MMHOOK it also undoes
        /// the detour on Player.WallJumpCheck.
        /// </summary>
        public static event hook_WallJumpCheck WallJumpCheck { add => _WallJumpCheck += value; remove => _WallJumpCheck -= value; }
    }
}
