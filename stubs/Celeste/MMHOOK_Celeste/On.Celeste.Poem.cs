// Stand-in for MMHOOK_Celeste's On.Celeste.Poem: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Celeste {
    public static partial class Poem {
        public delegate void orig_ctor(global::Celeste.Poem self, string text, int heartIndex, float heartAlpha);
        public delegate void hook_ctor(orig_ctor orig, global::Celeste.Poem self, string text, int heartIndex, float heartAlpha);
        internal static hook_ctor _ctor;
        public static event hook_ctor ctor { add => _ctor += value; remove => _ctor -= value; }
    }
}
