// Stand-in for the game's Celeste.Tags (entity tag bits), Distort (screen distortion values) and Glitch (glitch strength).
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public static partial class Tags {
        /// <summary>
        /// The tags are made by field initializers here, while the game creates them in
        /// Tags.Initialize.
        /// </summary>
        public static BitTag PauseUpdate = new BitTag("pauseUpdate");
        public static BitTag FrozenUpdate = new BitTag("frozenUpdate");
        public static BitTag TransitionUpdate = new BitTag("transitionUpdate");
        public static BitTag HUD = new BitTag("hud");
        public static BitTag Persistent = new BitTag("persistent");
        public static BitTag Global = new BitTag("global");
    }

    public static partial class Distort {
        public static float Anxiety;
        public static Vector2 AnxietyOrigin;
        public static float GameRate = 1f;
    }

    public static partial class Glitch {
        public static float Value;
    }
}
