// Stand-in for MMHOOK_Celeste's On.Monocle.MInput: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Monocle {
    public static partial class MInput {
        public delegate void orig_Update();
        public delegate void hook_Update(orig_Update orig);
        internal static hook_Update _Update;
        public static event hook_Update Update { add => _Update += value; remove => _Update -= value; }
    }
}
