// Stand-in for MMHOOK_Celeste's On.Celeste.HiresRenderer: the hook events the mod subscribes (MonoMod delegate shapes).
using Monocle;
namespace On.Celeste {
    public static partial class HiresRenderer {
        public delegate void orig_Render(global::Celeste.HiresRenderer self, Scene scene);
        public delegate void hook_Render(orig_Render orig, global::Celeste.HiresRenderer self, Scene scene);
        internal static hook_Render _Render;
        public static event hook_Render Render { add => _Render += value; remove => _Render -= value; }
    }
}
