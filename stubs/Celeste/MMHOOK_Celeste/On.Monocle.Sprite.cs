// Stand-in for MMHOOK_Celeste's On.Monocle.Sprite: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Monocle {
    public static partial class Sprite {
        public delegate void orig_Play(global::Monocle.Sprite self, string id, bool restart, bool randomizeFrame);
        public delegate void hook_Play(orig_Play orig, global::Monocle.Sprite self, string id, bool restart, bool randomizeFrame);
        internal static hook_Play _Play;
        public static event hook_Play Play { add => _Play += value; remove => _Play -= value; }
    }
}
