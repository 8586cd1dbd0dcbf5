// Stand-in for MMHOOK_Celeste's On.Celeste.LevelExit: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Celeste {
    public static partial class LevelExit {
        public delegate void orig_Begin(global::Celeste.LevelExit self);
        public delegate void hook_Begin(orig_Begin orig, global::Celeste.LevelExit self);
        internal static hook_Begin _Begin;
        public static event hook_Begin Begin { add => _Begin += value; remove => _Begin -= value; }
    }
}
