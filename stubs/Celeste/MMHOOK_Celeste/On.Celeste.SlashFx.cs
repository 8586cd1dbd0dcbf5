// Stand-in for MMHOOK_Celeste's On.Celeste.SlashFx: the hook events the mod subscribes (MonoMod delegate shapes).
using Microsoft.Xna.Framework;
namespace On.Celeste {
    public static partial class SlashFx {
        public delegate global::Celeste.SlashFx orig_Burst(Vector2 position, float direction);
        public delegate global::Celeste.SlashFx hook_Burst(orig_Burst orig, Vector2 position, float direction);
        internal static hook_Burst _Burst;
        public static event hook_Burst Burst { add => _Burst += value; remove => _Burst -= value; }
    }
}
