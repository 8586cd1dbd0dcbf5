// Stand-in for MMHOOK_Celeste's On.Celeste.FlingBird: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Celeste {
    public static partial class FlingBird {
        public delegate void orig_Render(global::Celeste.FlingBird self);
        public delegate void hook_Render(orig_Render orig, global::Celeste.FlingBird self);
        internal static hook_Render _Render;
        public static event hook_Render Render { add => _Render += value; remove => _Render -= value; }
    }
}
