// Stand-in for MMHOOK_Celeste's On.Celeste.Postcard: the hook events the mod subscribes (MonoMod delegate shapes).
using System.Collections;
namespace On.Celeste {
    public static partial class Postcard {
        public delegate IEnumerator orig_DisplayRoutine(global::Celeste.Postcard self);
        public delegate IEnumerator hook_DisplayRoutine(orig_DisplayRoutine orig, global::Celeste.Postcard self);
        internal static hook_DisplayRoutine _DisplayRoutine;
        public static event hook_DisplayRoutine DisplayRoutine { add => _DisplayRoutine += value; remove => _DisplayRoutine -= value; }
    }
}
