// Stand-in for MMHOOK_Celeste's On.Celeste.OuiTitleScreen: the hook events the mod subscribes (MonoMod delegate shapes).
using System.Collections;
namespace On.Celeste {
    public static partial class OuiTitleScreen {
        public delegate IEnumerator orig_Enter(global::Celeste.OuiTitleScreen self, global::Celeste.Oui from);
        public delegate IEnumerator hook_Enter(orig_Enter orig, global::Celeste.OuiTitleScreen self, global::Celeste.Oui from);
        internal static hook_Enter _Enter;
        public static event hook_Enter Enter { add => _Enter += value; remove => _Enter -= value; }
        public delegate void orig_Render(global::Celeste.OuiTitleScreen self);
        public delegate void hook_Render(orig_Render orig, global::Celeste.OuiTitleScreen self);
        internal static hook_Render _Render;
        public static event hook_Render Render { add => _Render += value; remove => _Render -= value; }
        public delegate void orig_Update(global::Celeste.OuiTitleScreen self);
        public delegate void hook_Update(orig_Update orig, global::Celeste.OuiTitleScreen self);
        internal static hook_Update _Update;
        public static event hook_Update Update { add => _Update += value; remove => _Update -= value; }
        public delegate void orig_ctor(global::Celeste.OuiTitleScreen self);
        public delegate void hook_ctor(orig_ctor orig, global::Celeste.OuiTitleScreen self);
        internal static hook_ctor _ctor;
        /// <summary>
        /// This only stores the handler in _ctor, and nothing invokes it. MMHOOK's add detours the
        /// OuiTitleScreen constructor so the handler runs during construction.
        /// </summary>
        public static event hook_ctor ctor { add => _ctor += value; remove => _ctor -= value; }
    }
}
