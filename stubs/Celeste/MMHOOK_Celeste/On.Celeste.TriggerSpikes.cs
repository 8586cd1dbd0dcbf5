// Stand-in for MMHOOK_Celeste's On.Celeste.TriggerSpikes: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Celeste {
    public static partial class TriggerSpikes {
        public delegate void orig_GetPlayerCollideIndex(global::Celeste.TriggerSpikes self, global::Celeste.Player player, out int minIndex, out int maxIndex);
        public delegate void hook_GetPlayerCollideIndex(orig_GetPlayerCollideIndex orig, global::Celeste.TriggerSpikes self, global::Celeste.Player player, out int minIndex, out int maxIndex);
        internal static hook_GetPlayerCollideIndex _GetPlayerCollideIndex;
        /// <summary>
        /// Subscribing just stores the handler; MMHOOK's add detours
        /// TriggerSpikes.GetPlayerCollideIndex so the handler runs in its place.
        /// </summary>
        public static event hook_GetPlayerCollideIndex GetPlayerCollideIndex { add => _GetPlayerCollideIndex += value; remove => _GetPlayerCollideIndex -= value; }
        public delegate bool orig_UpSafeBlockCheck(global::Celeste.TriggerSpikes self, global::Celeste.Player player);
        public delegate bool hook_UpSafeBlockCheck(orig_UpSafeBlockCheck orig, global::Celeste.TriggerSpikes self, global::Celeste.Player player);
        internal static hook_UpSafeBlockCheck _UpSafeBlockCheck;
        public static event hook_UpSafeBlockCheck UpSafeBlockCheck { add => _UpSafeBlockCheck += value; remove => _UpSafeBlockCheck -= value; }
    }
}
