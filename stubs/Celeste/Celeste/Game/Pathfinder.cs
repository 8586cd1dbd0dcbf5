// Stand-in for the game's Celeste.Pathfinder (seekers' path search): Find, through its hook, gives the straight path.
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Celeste {
    public partial class Pathfinder {
        public static Point[] directions = { new Point(1, 0), new Point(0, 1), new Point(-1, 0), new Point(0, -1) };

        public Level level;

        public Pathfinder(Level level) { this.level = level; }

        public bool Find(ref List<Vector2> path, Vector2 from, Vector2 to, bool fewerTurns = true, bool logging = false) {
            object[] args = { this, path, from, to, fewerTurns, logging };
            bool found = (bool)On.HookChain.Invoke(On.Celeste.Pathfinder._Find,
                (On.Celeste.Pathfinder.orig_Find)((Pathfinder s, ref List<Vector2> p, Vector2 f, Vector2 t, bool ft, bool l) => s.orig_Find(ref p, f, t, ft, l)), args);
            path = (List<Vector2>)args[1];
            return found;
        }

        /// <summary>From the start straight to the goal.</summary>
        public bool orig_Find(ref List<Vector2> path, Vector2 from, Vector2 to, bool fewerTurns, bool logging) {
            path = new List<Vector2> { from, to };
            return true;
        }
    }
}
