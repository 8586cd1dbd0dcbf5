// Stand-in for MMHOOK_Celeste's On.Celeste.Overworld: the hook events the mod subscribes (MonoMod delegate shapes).
using System.Collections;
namespace On.Celeste {
    public static partial class Overworld {
        public delegate IEnumerator orig_GotoRoutine(global::Celeste.Overworld self, global::Celeste.Oui next);
        public delegate IEnumerator hook_GotoRoutine(orig_GotoRoutine orig, global::Celeste.Overworld self, global::Celeste.Oui next);
        internal static hook_GotoRoutine _GotoRoutine;
        public static event hook_GotoRoutine GotoRoutine { add => _GotoRoutine += value; remove => _GotoRoutine -= value; }
    }
}
