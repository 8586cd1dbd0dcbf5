// Stand-in for MMHOOK_Celeste's On.Celeste.SpeedRing: the hook events the mod subscribes (MonoMod delegate shapes).
using Microsoft.Xna.Framework;
namespace On.Celeste {
    public static partial class SpeedRing {
        public delegate global::Celeste.SpeedRing orig_Init(global::Celeste.SpeedRing self, Vector2 position, float angle, Color color);
        public delegate global::Celeste.SpeedRing hook_Init(orig_Init orig, global::Celeste.SpeedRing self, Vector2 position, float angle, Color color);
        internal static hook_Init _Init;
        public static event hook_Init Init { add => _Init += value; remove => _Init -= value; }
    }
}
