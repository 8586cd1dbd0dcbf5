// Stand-in for MMHOOK_Celeste's On.Celeste.FinalBoss: the hook events the mod subscribes (MonoMod delegate shapes).
using Monocle;
namespace On.Celeste {
    public static partial class FinalBoss {
        public delegate void orig_Awake(global::Celeste.FinalBoss self, Scene scene);
        public delegate void hook_Awake(orig_Awake orig, global::Celeste.FinalBoss self, Scene scene);
        internal static hook_Awake _Awake;
        /// <summary>
        /// This only stores the handler in _Awake, and nothing here invokes it. MMHOOK's add
        /// detours FinalBoss.Awake so the handler runs instead.
        /// </summary>
        public static event hook_Awake Awake { add => _Awake += value; remove => _Awake -= value; }
        public delegate void orig_CreateBossSprite(global::Celeste.FinalBoss self);
        public delegate void hook_CreateBossSprite(orig_CreateBossSprite orig, global::Celeste.FinalBoss self);
        internal static hook_CreateBossSprite _CreateBossSprite;
        public static event hook_CreateBossSprite CreateBossSprite { add => _CreateBossSprite += value; remove => _CreateBossSprite -= value; }
        public delegate void orig_TriggerFallingBlocks(global::Celeste.FinalBoss self, float leftOfX);
        public delegate void hook_TriggerFallingBlocks(orig_TriggerFallingBlocks orig, global::Celeste.FinalBoss self, float leftOfX);
        internal static hook_TriggerFallingBlocks _TriggerFallingBlocks;
        public static event hook_TriggerFallingBlocks TriggerFallingBlocks { add => _TriggerFallingBlocks += value; remove => _TriggerFallingBlocks -= value; }
    }
}
