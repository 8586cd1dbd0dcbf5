// Stand-in for MMHOOK_Celeste's On.Celeste.TempleGate: the hook events the mod subscribes (MonoMod delegate shapes).
using Monocle;
namespace On.Celeste {
    public static partial class TempleGate {
        public delegate void orig_Awake(global::Celeste.TempleGate self, Scene scene);
        public delegate void hook_Awake(orig_Awake orig, global::Celeste.TempleGate self, Scene scene);
        internal static hook_Awake _Awake;
        /// <summary>
        /// Only stored here; MMHOOK's add detours TempleGate.Awake so the handler runs instead.
        /// </summary>
        public static event hook_Awake Awake { add => _Awake += value; remove => _Awake -= value; }
        public delegate bool orig_TheoIsNearby(global::Celeste.TempleGate self);
        public delegate bool hook_TheoIsNearby(orig_TheoIsNearby orig, global::Celeste.TempleGate self);
        internal static hook_TheoIsNearby _TheoIsNearby;
        public static event hook_TheoIsNearby TheoIsNearby { add => _TheoIsNearby += value; remove => _TheoIsNearby -= value; }
    }
}
