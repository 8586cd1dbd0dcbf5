// Stand-in for MMHOOK_Celeste's On.Celeste.KeyboardConfigUI: the hook events the mod subscribes (MonoMod delegate shapes).
using Microsoft.Xna.Framework.Input;
namespace On.Celeste {
    public static partial class KeyboardConfigUI {
        public delegate void orig_AddRemap_Keys(global::Celeste.KeyboardConfigUI self, Keys key);
        public delegate void hook_AddRemap_Keys(orig_AddRemap_Keys orig, global::Celeste.KeyboardConfigUI self, Keys key);
        internal static hook_AddRemap_Keys _AddRemap_Keys;
        public static event hook_AddRemap_Keys AddRemap_Keys { add => _AddRemap_Keys += value; remove => _AddRemap_Keys -= value; }
    }
}
