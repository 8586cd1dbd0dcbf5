// Stand-in for MMHOOK_Celeste's On.Celeste.AngryOshiro: the hook events the mod subscribes (MonoMod delegate shapes).
using Monocle;
namespace On.Celeste {
    public static partial class AngryOshiro {
        public delegate void orig_Added(global::Celeste.AngryOshiro self, Scene scene);
        public delegate void hook_Added(orig_Added orig, global::Celeste.AngryOshiro self, Scene scene);
        internal static hook_Added _Added;
        /// <summary>
        /// This only stores the handler. MMHOOK's add detours AngryOshiro.Added so the handler runs
        /// in its place.
        /// </summary>
        public static event hook_Added Added { add => _Added += value; remove => _Added -= value; }
        public delegate void orig_Render(global::Celeste.AngryOshiro self);
        public delegate void hook_Render(orig_Render orig, global::Celeste.AngryOshiro self);
        internal static hook_Render _Render;
        public static event hook_Render Render { add => _Render += value; remove => _Render -= value; }
    }
}
