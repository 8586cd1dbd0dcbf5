// Stand-in for MMHOOK_Celeste's On.Celeste.SaveData: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Celeste {
    public static partial class SaveData {
        public delegate void orig_AddStrawberry_AreaKey_EntityID_bool(global::Celeste.SaveData self, global::Celeste.AreaKey area, global::Celeste.EntityID strawberry, bool golden);
        public delegate void hook_AddStrawberry_AreaKey_EntityID_bool(orig_AddStrawberry_AreaKey_EntityID_bool orig, global::Celeste.SaveData self, global::Celeste.AreaKey area, global::Celeste.EntityID strawberry, bool golden);
        internal static hook_AddStrawberry_AreaKey_EntityID_bool _AddStrawberry_AreaKey_EntityID_bool;
        /// <summary>
        /// Adding only stores the handler in the field, and nothing here invokes it. MMHOOK's add
        /// detours SaveData.AddStrawberry so the handler runs in its place with orig.
        /// </summary>
        public static event hook_AddStrawberry_AreaKey_EntityID_bool AddStrawberry_AreaKey_EntityID_bool { add => _AddStrawberry_AreaKey_EntityID_bool += value; remove => _AddStrawberry_AreaKey_EntityID_bool -= value; }
        public delegate void orig_RegisterCassette(global::Celeste.SaveData self, global::Celeste.AreaKey area);
        public delegate void hook_RegisterCassette(orig_RegisterCassette orig, global::Celeste.SaveData self, global::Celeste.AreaKey area);
        internal static hook_RegisterCassette _RegisterCassette;
        public static event hook_RegisterCassette RegisterCassette { add => _RegisterCassette += value; remove => _RegisterCassette -= value; }
        public delegate void orig_RegisterCompletion(global::Celeste.SaveData self, global::Celeste.Session session);
        public delegate void hook_RegisterCompletion(orig_RegisterCompletion orig, global::Celeste.SaveData self, global::Celeste.Session session);
        internal static hook_RegisterCompletion _RegisterCompletion;
        public static event hook_RegisterCompletion RegisterCompletion { add => _RegisterCompletion += value; remove => _RegisterCompletion -= value; }
        public delegate void orig_RegisterHeartGem(global::Celeste.SaveData self, global::Celeste.AreaKey area);
        public delegate void hook_RegisterHeartGem(orig_RegisterHeartGem orig, global::Celeste.SaveData self, global::Celeste.AreaKey area);
        internal static hook_RegisterHeartGem _RegisterHeartGem;
        public static event hook_RegisterHeartGem RegisterHeartGem { add => _RegisterHeartGem += value; remove => _RegisterHeartGem -= value; }
        public delegate void orig_RegisterSummitGem(global::Celeste.SaveData self, int id);
        public delegate void hook_RegisterSummitGem(orig_RegisterSummitGem orig, global::Celeste.SaveData self, int id);
        internal static hook_RegisterSummitGem _RegisterSummitGem;
        /// <summary>
        /// Removing here only drops the handler from _RegisterSummitGem, while in MMHOOK it also
        /// undoes the detour.
        /// </summary>
        public static event hook_RegisterSummitGem RegisterSummitGem { add => _RegisterSummitGem += value; remove => _RegisterSummitGem -= value; }
    }
}
