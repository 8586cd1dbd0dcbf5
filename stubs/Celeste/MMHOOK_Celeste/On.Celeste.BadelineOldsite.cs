// Stand-in for MMHOOK_Celeste's On.Celeste.BadelineOldsite: the hook events the mod subscribes (MonoMod delegate shapes).
using Monocle;
namespace On.Celeste {
    public static partial class BadelineOldsite {
        public delegate void orig_Added(global::Celeste.BadelineOldsite self, Scene scene);
        public delegate void hook_Added(orig_Added orig, global::Celeste.BadelineOldsite self, Scene scene);
        internal static hook_Added _Added;
        public static event hook_Added Added { add => _Added += value; remove => _Added -= value; }
    }
}
