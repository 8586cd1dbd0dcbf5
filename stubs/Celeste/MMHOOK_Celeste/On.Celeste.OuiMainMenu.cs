// Stand-in for MMHOOK_Celeste's On.Celeste.OuiMainMenu: the hook events the mod subscribes (MonoMod delegate shapes).
using System.Collections;
namespace On.Celeste {
    public static partial class OuiMainMenu {
        public delegate IEnumerator orig_Enter(global::Celeste.OuiMainMenu self, global::Celeste.Oui from);
        public delegate IEnumerator hook_Enter(orig_Enter orig, global::Celeste.OuiMainMenu self, global::Celeste.Oui from);
        internal static hook_Enter _Enter;
        /// <summary>
        /// This only stores the handler. MMHOOK's add detours OuiMainMenu.Enter so the handler runs
        /// in its place.
        /// </summary>
        public static event hook_Enter Enter { add => _Enter += value; remove => _Enter -= value; }
        public delegate void orig_Update(global::Celeste.OuiMainMenu self);
        public delegate void hook_Update(orig_Update orig, global::Celeste.OuiMainMenu self);
        internal static hook_Update _Update;
        public static event hook_Update Update { add => _Update += value; remove => _Update -= value; }
    }
}
