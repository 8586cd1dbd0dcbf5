// Stand-in for MMHOOK_Celeste's On.Celeste.Credits: the hook events the mod subscribes (MonoMod delegate shapes).
namespace On.Celeste {
    public static partial class Credits {
        public delegate object orig_CreateCredits(bool title, bool polaroids);
        public delegate object hook_CreateCredits(orig_CreateCredits orig, bool title, bool polaroids);
        internal static hook_CreateCredits _CreateCredits;
        public static event hook_CreateCredits CreateCredits { add => _CreateCredits += value; remove => _CreateCredits -= value; }
    }
}
