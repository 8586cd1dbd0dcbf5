// Stand-in for MMHOOK_Celeste's On.Celeste.TheoCrystal: the hook events the mod subscribes (MonoMod delegate shapes).
using Monocle;
namespace On.Celeste {
    public static partial class TheoCrystal {
        public delegate void orig_Die(global::Celeste.TheoCrystal self);
        public delegate void hook_Die(orig_Die orig, global::Celeste.TheoCrystal self);
        internal static hook_Die _Die;
        /// <summary>
        /// Only stored here; MMHOOK's add detours TheoCrystal.Die so the handler runs instead.
        /// </summary>
        public static event hook_Die Die { add => _Die += value; remove => _Die -= value; }
        public delegate void orig_HitSpinner(global::Celeste.TheoCrystal self, Entity spinner);
        public delegate void hook_HitSpinner(orig_HitSpinner orig, global::Celeste.TheoCrystal self, Entity spinner);
        internal static hook_HitSpinner _HitSpinner;
        public static event hook_HitSpinner HitSpinner { add => _HitSpinner += value; remove => _HitSpinner -= value; }
    }
}
