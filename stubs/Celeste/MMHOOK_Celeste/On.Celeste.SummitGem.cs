// Stand-in for MMHOOK_Celeste's On.Celeste.SummitGem: the hook events the mod subscribes (MonoMod delegate shapes).
using Microsoft.Xna.Framework;
using System.Collections;
namespace On.Celeste {
    public static partial class SummitGem {
        public delegate IEnumerator orig_SmashRoutine(global::Celeste.SummitGem self, global::Celeste.Player player, global::Celeste.Level level);
        public delegate IEnumerator hook_SmashRoutine(orig_SmashRoutine orig, global::Celeste.SummitGem self, global::Celeste.Player player, global::Celeste.Level level);
        internal static hook_SmashRoutine _SmashRoutine;
        /// <summary>
        /// Subscribing only stores the handler in the static field; MMHOOK's add detours the
        /// SummitGem method so the handler replaces the call.
        /// </summary>
        public static event hook_SmashRoutine SmashRoutine { add => _SmashRoutine += value; remove => _SmashRoutine -= value; }
        public delegate void orig_ctor(global::Celeste.SummitGem self, global::Celeste.EntityData e, Vector2 v, global::Celeste.EntityID i);
        public delegate void hook_ctor(orig_ctor orig, global::Celeste.SummitGem self, global::Celeste.EntityData e, Vector2 v, global::Celeste.EntityID i);
        internal static hook_ctor _ctor;
        public static event hook_ctor ctor { add => _ctor += value; remove => _ctor -= value; }
    }
}
