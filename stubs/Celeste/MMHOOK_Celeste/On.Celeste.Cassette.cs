// Stand-in for MMHOOK_Celeste's On.Celeste.Cassette: the hook events the mod subscribes (MonoMod delegate shapes).
using System.Collections;
namespace On.Celeste {
    public static partial class Cassette {
        public delegate IEnumerator orig_CollectRoutine(global::Celeste.Cassette self, global::Celeste.Player player);
        public delegate IEnumerator hook_CollectRoutine(orig_CollectRoutine orig, global::Celeste.Cassette self, global::Celeste.Player player);
        internal static hook_CollectRoutine _CollectRoutine;
        public static event hook_CollectRoutine CollectRoutine { add => _CollectRoutine += value; remove => _CollectRoutine -= value; }
    }
}
