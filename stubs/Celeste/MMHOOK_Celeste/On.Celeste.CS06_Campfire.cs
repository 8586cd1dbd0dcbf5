// Stand-in for MMHOOK_Celeste's On.Celeste.CS06_Campfire: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Celeste {
    public static partial class CS06_Campfire {
        public delegate void orig_OnBegin(global::Celeste.CS06_Campfire self, global::Celeste.Level level);
        public delegate void hook_OnBegin(orig_OnBegin orig, global::Celeste.CS06_Campfire self, global::Celeste.Level level);
        internal static hook_OnBegin _OnBegin;
        public static event hook_OnBegin OnBegin { add => _OnBegin += value; remove => _OnBegin -= value; }
    }
}
