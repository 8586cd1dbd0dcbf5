// Stand-in for MMHOOK_Celeste's On.Celeste.Pathfinder: the hook events the mod subscribes (MonoMod delegate shapes).
using Microsoft.Xna.Framework;
using System.Collections.Generic;
namespace On.Celeste {
    public static partial class Pathfinder {
        public delegate bool orig_Find(global::Celeste.Pathfinder self, ref List<Vector2> path, Vector2 from, Vector2 to, bool fewerTurns, bool logging);
        public delegate bool hook_Find(orig_Find orig, global::Celeste.Pathfinder self, ref List<Vector2> path, Vector2 from, Vector2 to, bool fewerTurns, bool logging);
        internal static hook_Find _Find;
        public static event hook_Find Find { add => _Find += value; remove => _Find -= value; }
    }
}
