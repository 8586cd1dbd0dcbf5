// Stand-in for the game's moving creatures and launchers (Celeste.Seeker, FlingBird, Puffer, Bumper, Glider, Booster): state as data; hooked methods run through On.Celeste.*, no AI or physics.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public partial class Seeker : Actor {
        public const int StIdle = 0, StPatrol = 1, StSpotted = 2, StAttack = 3, StStunned = 4, StSkidding = 5, StRegenerate = 6, StReturned = 7;

        public StateMachine State;
        public Vector2 Speed;
        public Hitbox bounceHitbox;
        public SineWave idleSineX, idleSineY;
        public Vector2[] patrolPoints;

        public Seeker(Vector2 position, Vector2[] patrolPoints) : base(position) {
            this.patrolPoints = patrolPoints;
            Collider = new Hitbox(6f, 6f, -3f, -3f);
            bounceHitbox = new Hitbox(16f, 6f, -8f, -15f);
            Add(State = new StateMachine());
            Add(idleSineX = new SineWave(0.5f));
            Add(idleSineY = new SineWave(0.7f));
        }

        public override void Update() =>
            On.HookChain.Invoke(On.Celeste.Seeker._Update, (On.Celeste.Seeker.orig_Update)(s => s.orig_Update()), this);

        /// <summary>
        /// Only the idle state is updated, and Speed is never applied to the position; the game's
        /// seeker runs every state and moves by Speed.
        /// </summary>
        public void orig_Update() {
            base.Update();
            if (State.State == StIdle) State.State = IdleUpdate();
        }

        private int IdleUpdate() {
            Speed = new Vector2(idleSineX.Value * 6f, idleSineY.Value * 6f);
            return StIdle;
        }
    }

    public partial class FlingBird : Entity {
        public static readonly Vector2 FlingSpeed = new Vector2(380f, -100f);

        public Sprite sprite;
        public Vector2[][] NodeSegments;
        public bool LevelEnd;

        public FlingBird(Vector2[] nodes, bool skippable) : base(nodes[0]) {
            NodeSegments = new[] { nodes };
            Collider = new Circle(16f);
            Add(sprite = new Sprite());
        }

        /// <summary>Birds of one room join into a chain, ordered left to right.</summary>
        public override void Awake(Scene scene) {
            base.Awake(scene);
            List<FlingBird> birds = scene.Entities.FindAll<FlingBird>();
            birds.Sort((a, b) => Math.Sign(a.X - b.X));
            LevelEnd = birds.IndexOf(this) == birds.Count - 1;
        }

        public override void Update() => base.Update();

        public override void Render() =>
            On.HookChain.Invoke(On.Celeste.FlingBird._Render, (On.Celeste.FlingBird.orig_Render)(s => s.orig_Render()), this);

        public void orig_Render() => base.Render();

        private IEnumerator DoFlingRoutine(Player player) {
            player.Speed = FlingSpeed;
            yield return null;
        }

        private IEnumerator LeaveRoutine() {
            yield return null;
            RemoveSelf();
        }
    }

    public partial class Puffer : Actor {
        public float playerAliveFade;
        public Vector2 lastPlayerPos, startPosition;

        /// <summary>
        /// faceRight is ignored; the game's puffer uses it for its facing.
        /// </summary>
        public Puffer(Vector2 position, bool faceRight) : base(position) {
            startPosition = position;
            Collider = new Hitbox(12f, 10f, -6f, -5f);
        }
    }

    public partial class Bumper : Entity {
        public Vector2 anchor;
        public SineWave sine;

        /// <summary>
        /// node is ignored, so the bumper only bobs around its start; in the game a bumper with a
        /// node travels back and forth to it.
        /// </summary>
        public Bumper(Vector2 position, Vector2? node) : base(position) {
            anchor = position;
            Collider = new Circle(12f);
            Add(sine = new SineWave(0.44f));
        }

        public override void Update() {
            base.Update();
            UpdatePosition();
        }

        public void UpdatePosition() =>
            On.HookChain.Invoke(On.Celeste.Bumper._UpdatePosition, (On.Celeste.Bumper.orig_UpdatePosition)(s => s.orig_UpdatePosition()), this);

        public void orig_UpdatePosition() =>
            Position = new Vector2(anchor.X + sine.Value * 3f, anchor.Y + sine.ValueOverTwo * 2f);
    }

    public partial class Glider : Actor {
        public Holdable Hold;
        public bool bubble, tutorial;

        public Glider(Vector2 position, bool bubble, bool tutorial) : base(position) {
            this.bubble = bubble;
            this.tutorial = tutorial;
            Collider = new Hitbox(8f, 10f, -4f, -10f);
            Add(Hold = new Holdable());
        }
    }

    public partial class Booster : Entity {
        public bool red;

        public Booster(Vector2 position, bool red) : base(position) {
            this.red = red;
            Collider = new Circle(10f, 0f, 2f);
        }
    }
}
