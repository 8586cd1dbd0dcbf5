// Stand-in for the game's Badeline entities Celeste.BadelineOldsite (the chaser), BadelineBoost (the launching orb) and BadelineDummy (cutscene Badeline): state as data; hooked methods run through On.Celeste.*, no chase or boost.
using System.Collections;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public partial class BadelineOldsite : Entity {
        public PlayerSprite Sprite;
        public PlayerHair Hair;
        public bool Hovering;
        public int index;

        public BadelineOldsite(Vector2 position, int index) : base(position) {
            this.index = index;
            Sprite = new PlayerSprite(PlayerSpriteMode.Badeline);
            Hair = new PlayerHair(Sprite);
            Add(Hair);
            Add(Sprite);
            Visible = false;
        }

        public override void Added(Scene scene) =>
            On.HookChain.Invoke(On.Celeste.BadelineOldsite._Added, (On.Celeste.BadelineOldsite.orig_Added)((s, sc) => s.orig_Added(sc)), this, scene);

        /// <summary>Starts waiting for the player (the game's chase start).</summary>
        public void orig_Added(Scene scene) {
            base.Added(scene);
            Add(new Coroutine(StartChasingRoutine()));
        }

        /// <summary>
        /// Hovers one frame and then shows Badeline; the game's routine waits for the player and
        /// then chases them.
        /// </summary>
        private IEnumerator StartChasingRoutine() {
            Hovering = true;
            yield return null;
            Visible = true;
        }
    }

    public partial class BadelineBoost : Entity {
        public bool travelling;
        public Vector2[] nodes;
        public int nodeIndex;

        public BadelineBoost(Vector2[] nodes, bool lockCamera) : base(nodes[0]) {
            this.nodes = nodes;
            Collider = new Circle(16f);
        }

        public override void Update() =>
            On.HookChain.Invoke(On.Celeste.BadelineBoost._Update, (On.Celeste.BadelineBoost.orig_Update)(s => s.orig_Update()), this);

        public void orig_Update() => base.Update();

        /// <summary>
        /// Only turns the player toward the next node and advances nodeIndex; the game's boost also
        /// carries the player there and launches them.
        /// </summary>
        private IEnumerator BoostRoutine(Player player) {
            travelling = true;
            player.Facing = (Facings)System.Math.Sign(nodes[System.Math.Min(nodeIndex + 1, nodes.Length - 1)].X - X);
            yield return null;
            nodeIndex++;
            travelling = false;
        }
    }

    public partial class BadelineDummy : Entity {
        public BadelineDummy(Vector2 position) : base(position) { }
    }
}
