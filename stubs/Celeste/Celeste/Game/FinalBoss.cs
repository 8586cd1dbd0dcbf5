// Stand-in for the game's Celeste.FinalBoss (Badeline boss) with its shots, beams and blocks (FinalBossShot, FinalBossBeam, FinalBossMovingBlock, FallingBlock): state as data; hooked methods run through On.Celeste.*, no attack patterns.
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public partial class FinalBoss : Entity {
        public Sprite Sprite;
        public PlayerHair normalHair;
        public int facing;
        public List<Entity> fallingBlocks, movingBlocks;
        public Vector2[] nodes;
        public int nodeIndex;

        public FinalBoss(EntityData data, Vector2 offset) : base(data.Position + offset) {
            nodes = data.Nodes;
            Collider = new Circle(14f, 0f, -6f);
        }

        public Vector2 BeamOrigin => Center + new Vector2(0f, -6f);

        public override void Awake(Scene scene) =>
            On.HookChain.Invoke(On.Celeste.FinalBoss._Awake, (On.Celeste.FinalBoss.orig_Awake)((s, sc) => s.orig_Awake(sc)), this, scene);

        public void orig_Awake(Scene scene) {
            base.Awake(scene);
            fallingBlocks = scene.Tracker.GetEntitiesCopy<FallingBlock>();
            fallingBlocks.Sort((a, b) => (int)(a.X - b.X));
            movingBlocks = scene.Tracker.GetEntitiesCopy<FinalBossMovingBlock>();
            movingBlocks.Sort((a, b) => (int)(a.X - b.X));
            CreateBossSprite();
        }

        public void CreateBossSprite() =>
            On.HookChain.Invoke(On.Celeste.FinalBoss._CreateBossSprite, (On.Celeste.FinalBoss.orig_CreateBossSprite)(s => s.orig_CreateBossSprite()), this);

        public void orig_CreateBossSprite() {
            if (Sprite != null) Remove(Sprite);
            // A blank Sprite stands in here, and normalHair is never set; the game builds the boss
            // sprite and hair from its sprite bank.
            Add(Sprite = new Sprite());
            facing = -1;
        }

        public void TriggerFallingBlocks(float leftOfX) =>
            On.HookChain.Invoke(On.Celeste.FinalBoss._TriggerFallingBlocks, (On.Celeste.FinalBoss.orig_TriggerFallingBlocks)((s, x) => s.orig_TriggerFallingBlocks(x)), this, leftOfX);

        public void orig_TriggerFallingBlocks(float leftOfX) {
            while (fallingBlocks.Count > 0 && fallingBlocks[0].Scene == null)
                fallingBlocks.RemoveAt(0);
            for (int order = 0; fallingBlocks.Count > 0 && fallingBlocks[0].X < leftOfX; order++) {
                FallingBlock block = (FallingBlock)fallingBlocks[0];
                block.StartShaking();
                block.Triggered = true;
                block.FallDelay = 0.4f * order;
                fallingBlocks.RemoveAt(0);
            }
        }

        public void PushPlayer(Player player) => orig_PushPlayer(player);

        /// <summary>Everest keeps the vanilla body under this name; the push itself is game physics left out here.</summary>
        public void orig_PushPlayer(Player player) {
            if (player != null) player.Facing = (Facings)(-1);
        }

        private IEnumerator MoveSequence(Player player, bool lastHit) {
            int from = nodeIndex;
            System.Action arrive = () => { nodeIndex = from + 1; facing = -1; };
            yield return 0.5f;
            arrive();
        }
    }

    public partial class FinalBossShot : Entity {
        public FinalBoss boss;
        public Vector2 speed, perp;

        public FinalBossShot() : base(Vector2.Zero) => Collider = new Hitbox(4f, 4f, -2f, -2f);

        public FinalBossShot Init(FinalBoss boss, Player target) {
            this.boss = boss;
            Position = boss.BeamOrigin;
            speed = Calc.SafeNormalize(target.Center - Position, 100f);
            InitSpeed();
            return this;
        }

        public void InitSpeed() =>
            On.HookChain.Invoke(On.Celeste.FinalBossShot._InitSpeed, (On.Celeste.FinalBossShot.orig_InitSpeed)(s => s.orig_InitSpeed()), this);

        public void orig_InitSpeed() => perp = Calc.Perpendicular(Calc.SafeNormalize(speed));
    }

    public partial class FinalBossBeam : Entity {
        public FinalBoss boss;
        public float angle, chargeTimer, followTimer, activeTimer;
        public Sprite beamSprite;

        /// <summary>
        /// This stub has no update, so the charge, follow and active timers set in Init never count
        /// down and the beam neither fires nor removes itself, unlike the game's beam.
        /// </summary>
        public FinalBossBeam() : base(Vector2.Zero) => Add(beamSprite = new Sprite());

        public FinalBossBeam Init(FinalBoss boss, Player target) =>
            (FinalBossBeam)On.HookChain.Invoke(On.Celeste.FinalBossBeam._Init, (On.Celeste.FinalBossBeam.orig_Init)((s, b, t) => s.orig_Init(b, t)), this, boss, target);

        public FinalBossBeam orig_Init(FinalBoss boss, Player target) {
            this.boss = boss;
            chargeTimer = 1.4f;
            followTimer = 0.9f;
            activeTimer = 0.12f;
            beamSprite.Play("charge");
            angle = Calc.Angle(boss.BeamOrigin, target.Center);
            return this;
        }
    }

    public partial class FinalBossMovingBlock : Solid {
        public FinalBossMovingBlock(EntityData data, Vector2 offset) : base(data.Position + offset, data.Width, data.Height, false) { }
    }

    public partial class FallingBlock : Solid {
        public bool Triggered;
        public float FallDelay;
        public bool shaking;

        public FallingBlock(EntityData data, Vector2 offset) : base(data.Position + offset, data.Width, data.Height, false) { }

        /// <summary>
        /// The time argument is ignored and nothing moves: the game's FallingBlock shakes and then
        /// falls once Triggered, waiting out FallDelay, while this one has no update, so Triggered
        /// and FallDelay, as set by TriggerFallingBlocks, have no effect.
        /// </summary>
        public void StartShaking(float time = 0f) => shaking = true;
    }
}
