// Stand-in for the game's Celeste.AngryOshiro (the chasing Oshiro), Celeste.OshiroTrigger and Celeste.NPC03_Oshiro_Lobby: state as data, plain state methods; hooked methods run through On.Celeste.AngryOshiro.
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public partial class AngryOshiro : Entity {
        public const int StChase = 0, StChargeUp = 1, StAttack = 2, StWaiting = 4, StHurt = 5;

        public Sprite Sprite, lightning;
        public PlayerCollider bounceCollider;
        public Vector2 colliderTargetPosition;
        public int State;
        public bool fromCutscene;

        public AngryOshiro(Vector2 position, bool fromCutscene) : base(position) {
            this.fromCutscene = fromCutscene;
            Add(Sprite = new Sprite());
            Add(lightning = new Sprite());
            Collider = new Circle(14f);
            colliderTargetPosition = Collider.Position = new Vector2(3f, 4f);
            Add(bounceCollider = new PlayerCollider(p => OnPlayerBounce(p), new Hitbox(28f, 6f, -11f, -11f)));
            Add(new PlayerCollider(OnPlayer));
        }

        private float TargetY => (Scene as Level)?.Camera.Position.Y + 90f ?? Y;

        public override void Added(Scene scene) =>
            On.HookChain.Invoke(On.Celeste.AngryOshiro._Added, (On.Celeste.AngryOshiro.orig_Added)((s, sc) => s.orig_Added(sc)), this, scene);

        public void orig_Added(Scene scene) => base.Added(scene);

        /// <summary>Runs the current state's plain update (no chase movement here).</summary>
        public override void Update() {
            base.Update();
            State = State switch { StChargeUp => ChargeUpUpdate(), StAttack => AttackUpdate(), StWaiting => WaitingUpdate(), StHurt => HurtUpdate(), _ => ChaseUpdate() };
        }

        public override void Render() =>
            On.HookChain.Invoke(On.Celeste.AngryOshiro._Render, (On.Celeste.AngryOshiro.orig_Render)(s => s.orig_Render()), this);

        public void orig_Render() => base.Render();

        /// <summary>
        /// Touching Oshiro does nothing in this stub, while in the game it kills the player.
        /// </summary>
        private void OnPlayer(Player player) { }

        private void OnPlayerBounce(Player player) => State = StHurt;

        private int ChaseUpdate() {
            Y = TargetY;
            return StChase;
        }

        private int ChargeUpUpdate() => StAttack;

        private int AttackUpdate() => StChase;

        private int WaitingUpdate() => StWaiting;

        private int HurtUpdate() => StChase;
    }

    public partial class OshiroTrigger : Trigger {
        public bool State;

        public OshiroTrigger(EntityData data, Vector2 offset) : base(data, offset) => State = data.Bool("state", true);

        /// <summary>
        /// Only the spawning case acts here: with State false nothing happens, whereas the game's
        /// trigger sends an existing Oshiro away.
        /// </summary>
        public override void OnEnter(Player player) {
            base.OnEnter(player);
            Level level = SceneAs<Level>();
            if (State && level.Tracker.GetEntity<AngryOshiro>() == null)
                level.Add(new AngryOshiro(new Vector2(level.Bounds.Left - 32, level.Bounds.Top + level.Bounds.Height / 2), false));
            RemoveSelf();
        }
    }

    public partial class NPC03_Oshiro_Lobby : Entity {
        public NPC03_Oshiro_Lobby(EntityData data, Vector2 offset) : base(data.Position + offset) { }

        public override void Added(Scene scene) => base.Added(scene);
    }
}
