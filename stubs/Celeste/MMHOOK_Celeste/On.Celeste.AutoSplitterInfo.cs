// Stand-in for MMHOOK_Celeste's On.Celeste.AutoSplitterInfo: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Celeste {
    public static partial class AutoSplitterInfo {
        public delegate void orig_Update(global::Celeste.AutoSplitterInfo self);
        public delegate void hook_Update(orig_Update orig, global::Celeste.AutoSplitterInfo self);
        internal static hook_Update _Update;
        public static event hook_Update Update { add => _Update += value; remove => _Update -= value; }
    }
}
