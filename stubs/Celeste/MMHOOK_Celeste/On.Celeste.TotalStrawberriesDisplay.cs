// Stand-in for MMHOOK_Celeste's On.Celeste.TotalStrawberriesDisplay: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Celeste {
    public static partial class TotalStrawberriesDisplay {
        public delegate void orig_Render(global::Celeste.TotalStrawberriesDisplay self);
        public delegate void hook_Render(orig_Render orig, global::Celeste.TotalStrawberriesDisplay self);
        internal static hook_Render _Render;
        public static event hook_Render Render { add => _Render += value; remove => _Render -= value; }
    }
}
