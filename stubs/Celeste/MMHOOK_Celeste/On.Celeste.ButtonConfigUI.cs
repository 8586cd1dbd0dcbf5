// Stand-in for MMHOOK_Celeste's On.Celeste.ButtonConfigUI: the hook events the mod subscribes (MonoMod delegate shapes).
using Microsoft.Xna.Framework.Input;
namespace On.Celeste {
    public static partial class ButtonConfigUI {
        public delegate void orig_AddRemap(global::Celeste.ButtonConfigUI self, Buttons button);
        public delegate void hook_AddRemap(orig_AddRemap orig, global::Celeste.ButtonConfigUI self, Buttons button);
        internal static hook_AddRemap _AddRemap;
        public static event hook_AddRemap AddRemap { add => _AddRemap += value; remove => _AddRemap -= value; }
    }
}
