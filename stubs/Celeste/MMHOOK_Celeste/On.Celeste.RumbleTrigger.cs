// Stand-in for MMHOOK_Celeste's On.Celeste.RumbleTrigger: the hook events the mod subscribes (MonoMod delegate shapes).
using Monocle;
namespace On.Celeste {
    public static partial class RumbleTrigger {
        public delegate void orig_Awake(global::Celeste.RumbleTrigger self, Scene scene);
        public delegate void hook_Awake(orig_Awake orig, global::Celeste.RumbleTrigger self, Scene scene);
        internal static hook_Awake _Awake;
        public static event hook_Awake Awake { add => _Awake += value; remove => _Awake -= value; }
    }
}
