// Stand-in for the game's Celeste.RisingLava, SandwichLava and their LavaRect surfaces: colours and mode as data; RisingLava.Update runs through On.Celeste.RisingLava, the lava does not move.
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public partial class RisingLava : Entity {
        public static readonly Color[] Hot = { Calc.HexToColor("ff8933"), Calc.HexToColor("f25e29"), Calc.HexToColor("d01c01") };
        public static readonly Color[] Cold = { Calc.HexToColor("33ffe7"), Calc.HexToColor("4ca2eb"), Calc.HexToColor("0151d0") };

        public bool intro, iceMode, waiting;
        public float lerp;
        public LavaRect bottomRect;

        public RisingLava(bool intro) {
            this.intro = intro;
            Collider = new Hitbox(340f, 120f);
            Add(bottomRect = new LavaRect(400f, 200f, 4));
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            waiting = true;
            // Ice mode is read once, from the session, when the lava is added; the real RisingLava
            // also switches it later through a core-mode listener when the core mode changes.
            if (scene is Level level) iceMode = level.Session.CoreMode == Session.CoreModes.Cold;
        }

        public override void Update() =>
            On.HookChain.Invoke(On.Celeste.RisingLava._Update, (On.Celeste.RisingLava.orig_Update)(s => s.orig_Update()), this);

        public void orig_Update() {
            lerp = Calc.Approach(lerp, iceMode ? 1f : 0f, Engine.DeltaTime * 4f);
            base.Update();
        }
    }

    public partial class SandwichLava : Entity {
        public float startX, lerp;
        public bool iceMode;
        public LavaRect bottomRect, topRect;

        public SandwichLava(float startX) {
            this.startX = startX;
            Add(bottomRect = new LavaRect(400f, 200f, 4));
            Add(topRect = new LavaRect(400f, 200f, 4));
        }

        public override void Awake(Scene scene) {
            base.Awake(scene);
            X = startX;
        }

        public override void Update() {
            lerp = Calc.Approach(lerp, iceMode ? 1f : 0f, Engine.DeltaTime * 4f);
            base.Update();
        }
    }

    public partial class LavaRect : Component {
        public Vector2 Position;
        public float Width, Height, Spikey, UpdateMultiplier = 1f;
        public int SurfaceStep, Fade = 16;
        public Color SurfaceColor, EdgeColor, CenterColor;

        /// <summary>
        /// Nothing is drawn and the colours stay the hot ones; the real LavaRect renders the lava's
        /// wavy surface and body.
        /// </summary>
        public LavaRect(float width, float height, int step) : base(true, true) {
            Width = width;
            Height = height;
            SurfaceStep = step;
            SurfaceColor = RisingLava.Hot[0];
            EdgeColor = RisingLava.Hot[1];
            CenterColor = RisingLava.Hot[2];
        }
    }
}
