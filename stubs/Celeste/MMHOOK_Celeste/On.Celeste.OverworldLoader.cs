// Stand-in for MMHOOK_Celeste's On.Celeste.OverworldLoader: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Celeste {
    public static partial class OverworldLoader {
        public delegate void orig_ctor(global::Celeste.OverworldLoader self, global::Celeste.Overworld.StartMode startMode, global::Celeste.HiresSnow snow);
        public delegate void hook_ctor(orig_ctor orig, global::Celeste.OverworldLoader self, global::Celeste.Overworld.StartMode startMode, global::Celeste.HiresSnow snow);
        internal static hook_ctor _ctor;
        public static event hook_ctor ctor { add => _ctor += value; remove => _ctor -= value; }
    }
}
