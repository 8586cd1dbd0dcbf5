// Stand-in for MMHOOK_Celeste's On.Celeste.LevelLoader: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Celeste {
    public static partial class LevelLoader {
        public delegate void orig_LoadingThread(global::Celeste.LevelLoader self);
        public delegate void hook_LoadingThread(orig_LoadingThread orig, global::Celeste.LevelLoader self);
        internal static hook_LoadingThread _LoadingThread;
        public static event hook_LoadingThread LoadingThread { add => _LoadingThread += value; remove => _LoadingThread -= value; }
    }
}
