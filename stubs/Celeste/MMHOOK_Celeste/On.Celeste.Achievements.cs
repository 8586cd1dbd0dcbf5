// Stand-in for MMHOOK_Celeste's On.Celeste.Achievements: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Celeste {
    public static partial class Achievements {
        public delegate void orig_Register(global::Celeste.Achievement achievement);
        public delegate void hook_Register(orig_Register orig, global::Celeste.Achievement achievement);
        internal static hook_Register _Register;
        public static event hook_Register Register { add => _Register += value; remove => _Register -= value; }
    }
}
