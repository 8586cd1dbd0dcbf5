// Stand-in for MMHOOK_Celeste's On.Monocle.Engine: the hook events the mod subscribes (MonoMod delegate shapes).
using Microsoft.Xna.Framework;
namespace On.Monocle {
    public static partial class Engine {
        public delegate void orig_RenderCore(global::Monocle.Engine self);
        public delegate void hook_RenderCore(orig_RenderCore orig, global::Monocle.Engine self);
        internal static hook_RenderCore _RenderCore;
        /// <summary>
        /// Only stored here; MMHOOK's add detours Engine.RenderCore so the handler wraps it.
        /// </summary>
        public static event hook_RenderCore RenderCore { add => _RenderCore += value; remove => _RenderCore -= value; }
        public delegate void orig_Update(global::Monocle.Engine self, GameTime gameTime);
        public delegate void hook_Update(orig_Update orig, global::Monocle.Engine self, GameTime gameTime);
        internal static hook_Update _Update;
        public static event hook_Update Update { add => _Update += value; remove => _Update -= value; }
    }
}
