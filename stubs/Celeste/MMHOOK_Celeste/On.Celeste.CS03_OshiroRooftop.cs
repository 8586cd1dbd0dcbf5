// Stand-in for MMHOOK_Celeste's On.Celeste.CS03_OshiroRooftop: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Celeste {
    public static partial class CS03_OshiroRooftop {
        public delegate void orig_SetChaseMusic(global::Celeste.CS03_OshiroRooftop self);
        public delegate void hook_SetChaseMusic(orig_SetChaseMusic orig, global::Celeste.CS03_OshiroRooftop self);
        internal static hook_SetChaseMusic _SetChaseMusic;
        public static event hook_SetChaseMusic SetChaseMusic { add => _SetChaseMusic += value; remove => _SetChaseMusic -= value; }
    }
}
