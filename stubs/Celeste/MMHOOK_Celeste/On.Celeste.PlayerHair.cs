// Stand-in for MMHOOK_Celeste's On.Celeste.PlayerHair: the hook events the mod subscribes (MonoMod delegate shapes).
using Microsoft.Xna.Framework;
namespace On.Celeste {
    public static partial class PlayerHair {
        public delegate Color orig_GetHairColor(global::Celeste.PlayerHair self, int index);
        public delegate Color hook_GetHairColor(orig_GetHairColor orig, global::Celeste.PlayerHair self, int index);
        internal static hook_GetHairColor _GetHairColor;
        public static event hook_GetHairColor GetHairColor { add => _GetHairColor += value; remove => _GetHairColor -= value; }
    }
}
