// Stand-in for MMHOOK_Celeste's On.Celeste.LockBlock: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Celeste {
    public static partial class LockBlock {
        public delegate void orig_OnPlayer(global::Celeste.LockBlock self, global::Celeste.Player player);
        public delegate void hook_OnPlayer(orig_OnPlayer orig, global::Celeste.LockBlock self, global::Celeste.Player player);
        internal static hook_OnPlayer _OnPlayer;
        public static event hook_OnPlayer OnPlayer { add => _OnPlayer += value; remove => _OnPlayer -= value; }
    }
}
