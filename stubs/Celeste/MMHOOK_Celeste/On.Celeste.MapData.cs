// Stand-in for MMHOOK_Celeste's On.Celeste.MapData: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Celeste {
    public static partial class MapData {
        public delegate void orig_Load(global::Celeste.MapData self);
        public delegate void hook_Load(orig_Load orig, global::Celeste.MapData self);
        internal static hook_Load _Load;
        public static event hook_Load Load { add => _Load += value; remove => _Load -= value; }
    }
}
