// Stand-in for MMHOOK_Celeste's On.Celeste.FinalBossBeam: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Celeste {
    public static partial class FinalBossBeam {
        public delegate global::Celeste.FinalBossBeam orig_Init(global::Celeste.FinalBossBeam self, global::Celeste.FinalBoss boss, global::Celeste.Player target);
        public delegate global::Celeste.FinalBossBeam hook_Init(orig_Init orig, global::Celeste.FinalBossBeam self, global::Celeste.FinalBoss boss, global::Celeste.Player target);
        internal static hook_Init _Init;
        public static event hook_Init Init { add => _Init += value; remove => _Init -= value; }
    }
}
