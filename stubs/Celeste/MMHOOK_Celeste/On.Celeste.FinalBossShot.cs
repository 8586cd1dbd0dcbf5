// Stand-in for MMHOOK_Celeste's On.Celeste.FinalBossShot: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Celeste {
    public static partial class FinalBossShot {
        public delegate void orig_InitSpeed(global::Celeste.FinalBossShot self);
        public delegate void hook_InitSpeed(orig_InitSpeed orig, global::Celeste.FinalBossShot self);
        internal static hook_InitSpeed _InitSpeed;
        public static event hook_InitSpeed InitSpeed { add => _InitSpeed += value; remove => _InitSpeed -= value; }
    }
}
