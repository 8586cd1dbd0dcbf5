// Stand-in for MMHOOK_Celeste's On.Celeste.Bumper: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Celeste {
    public static partial class Bumper {
        public delegate void orig_UpdatePosition(global::Celeste.Bumper self);
        public delegate void hook_UpdatePosition(orig_UpdatePosition orig, global::Celeste.Bumper self);
        internal static hook_UpdatePosition _UpdatePosition;
        public static event hook_UpdatePosition UpdatePosition { add => _UpdatePosition += value; remove => _UpdatePosition -= value; }
    }
}
