// Stand-in for the game's Celeste.Player (+ Facings, PlayerSprite, PlayerHair, PlayerDeadBody): the player's state as plain fields, no physics; hooked methods run through On.Celeste.Player.
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public enum Facings { Right = 1, Left = -1 }

    public partial class Player : Actor {
        public enum IntroTypes { Transition, Respawn, WalkInRight, WalkInLeft, Jump, WakeUp, Fall, TempleMirrorVoid, None, ThinkForABit }

        public const int StNormal = 0, StClimb = 1, StDash = 2, StSwim = 3, StBoost = 4, StRedDash = 5, StHitSquash = 6,
            StLaunch = 7, StPickup = 8, StDreamDash = 9, StSummitLaunch = 10, StDummy = 11, StIntroWalk = 12, StIntroJump = 13,
            StIntroRespawn = 14, StIntroWakeUp = 15, StBirdDashTutorial = 16, StFrozen = 17, StReflectionFall = 18, StStarFly = 19,
            StTempleFall = 20, StCassetteFly = 21, StAttract = 22, StIntroMoonJump = 23, StFlingBird = 24, StIntroThinkForABit = 25;

        public static readonly Color NormalHairColor = Calc.HexToColor("AC3232");
        public static readonly Color UsedHairColor = Calc.HexToColor("44B7FF");

        public PlayerSprite Sprite;
        public PlayerHair Hair;
        public StateMachine StateMachine;
        public Leader Leader;
        public IntroTypes IntroType;
        public Vector2 Speed;
        public Facings Facing = Facings.Right;
        public float Stamina = 110f;
        public int Dashes = 1;
        public bool Dead, JustRespawned, TimePaused, flash, Ducking;
        public Holdable Holding;
        public Color? OverrideHairColor;
        public HashSet<Trigger> triggersInside = new HashSet<Trigger>();
        public float dashCooldownTimer, jumpGraceTimer, varJumpTimer, forceMoveXTimer, wallSpeedRetentionTimer, wallSpeedRetained,
            maxFall = 160f, introEase;
        public int forceMoveX;
        public Vector2 deadOffset;

        public Player(Vector2 position, PlayerSpriteMode spriteMode) : base(position) {
            Collider = new Hitbox(8f, 11f, -4f, -11f);
            Add(Hair = new PlayerHair(Sprite = new PlayerSprite(spriteMode)));
            Add(Sprite);
            Add(StateMachine = new StateMachine(26));
            Add(Leader = new Leader(new Vector2(0f, -8f)));
            Tag = Tags.Persistent;
            Depth = 0;
        }

        public int MaxDashes => SceneAs<Level>()?.Session.Inventory.Dashes ?? 1;
        public bool InControl => StateMachine.State <= StDreamDash || StateMachine.State == StStarFly;
        public bool IsTired => Stamina < 20f;
        public Vector2 LiftBoost => LiftSpeed;
        public Vector2 CameraTarget => SceneAs<Level>()?.GetFullCameraTargetAt(this, Position) ?? Position;

        public override void Added(Scene scene) =>
            On.HookChain.Invoke(On.Celeste.Player._Added, (On.Celeste.Player.orig_Added)((s, sc) => s.orig_Added(sc)), this, scene);

        /// <summary>Takes the session's dash count and raises Everest's OnSpawn.</summary>
        public void orig_Added(Scene scene) {
            base.Added(scene);
            Dashes = MaxDashes;
            StateMachine.State = StNormal;
            if (IntroType == IntroTypes.Respawn) JustRespawned = true;
            Everest.Events.Player.RaiseOnSpawn(this);
        }

        public override void Update() =>
            On.HookChain.Invoke(On.Celeste.Player._Update, (On.Celeste.Player.orig_Update)(s => s.orig_Update()), this);

        /// <summary>Components (state machine, hair, sprite), touched PlayerColliders, triggers entered and left, and the room bounds; nothing moves the player here.</summary>
        public void orig_Update() {
            base.Update();
            if (Speed != Vector2.Zero) JustRespawned = false;
            foreach (PlayerCollider pc in Scene.Tracker.GetComponents<PlayerCollider>().ToArray()) {
                if (Dead || Scene == null) break;
                Entity entity = pc.Entity;
                if (entity == null || pc.OnCollide == null) continue;
                Collider own = entity.Collider;
                if (pc.Collider != null) entity.Collider = pc.Collider;
                bool hit = CollideCheck(entity);
                entity.Collider = own;
                if (hit) pc.OnCollide(this);
            }
            foreach (Trigger trigger in Scene.Tracker.GetEntities<Trigger>().ToArray()) {
                if (CollideCheck(trigger)) {
                    if (triggersInside.Add(trigger)) trigger.OnEnter(this);
                    trigger.OnStay(this);
                } else if (triggersInside.Remove(trigger)) trigger.OnLeave(this);
            }
            if (Scene is Level level && !Dead) level.EnforceBounds(this);
        }

        public override void DebugRender(Camera camera) =>
            On.HookChain.Invoke(On.Celeste.Player._DebugRender, (On.Celeste.Player.orig_DebugRender)((s, c) => s.orig_DebugRender(c)), this, camera);

        public void orig_DebugRender(Camera camera) => base.DebugRender(camera);

        /// <summary>Kills the player: a PlayerDeadBody takes its place (its DeathAction, or a room reload, follows); Everest's OnDie is raised.</summary>
        /// <summary>The cassette bubble: here it puts the player at the target at once (no flight path).</summary>
        public void StartCassetteFly(Vector2 targetPosition, Vector2 control) => Position = targetPosition;

        /// <summary>
        /// In this stub evenIfInvincible and registerDeathInStats are ignored: the player dies even
        /// with the Invincible assist on, and no death is counted in the session, unlike the game,
        /// which skips the death under that assist and records it in the stats.
        /// </summary>
        public PlayerDeadBody Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true) {
            if (Dead || Scene == null) return null;
            Dead = true;
            PlayerDeadBody body = new PlayerDeadBody(this, direction);
            Scene.Add(body);
            Scene.Remove(this);
            Everest.Events.Player.RaiseOnDie(this);
            return body;
        }

        /// <summary>
        /// applyGravity is ignored here, and without OverrideHairColor the colour stays as it was,
        /// where the game sets the hair's fall and picks its colour from the dash count.
        /// </summary>
        public void UpdateHair(bool applyGravity) {
            Hair.Facing = Facing;
            if (OverrideHairColor != null) Hair.Color = OverrideHairColor.Value;
        }

        public bool RefillDash() {
            if (Dashes >= MaxDashes) return false;
            Dashes = MaxDashes;
            return true;
        }

        public void RefillStamina() => Stamina = 110f;

        public bool UseRefill(bool twoDashes) =>
            (bool)On.HookChain.Invoke(On.Celeste.Player._UseRefill, (On.Celeste.Player.orig_UseRefill)((s, t) => s.orig_UseRefill(t)), this, twoDashes);

        public bool orig_UseRefill(bool twoDashes) {
            int dashes = twoDashes ? 2 : MaxDashes;
            if (Dashes >= dashes && Stamina >= 20f) return false;
            Dashes = Math.Max(Dashes, dashes);
            RefillStamina();
            return true;
        }

        public bool WallJumpCheck(int dir) =>
            (bool)On.HookChain.Invoke(On.Celeste.Player._WallJumpCheck, (On.Celeste.Player.orig_WallJumpCheck)((s, d) => s.orig_WallJumpCheck(d)), this, dir);

        public bool orig_WallJumpCheck(int dir) => CollideCheck<Solid>(Position + Vector2.UnitX * dir * 5f);

        public bool DreamDashedIntoSolid() =>
            (bool)On.HookChain.Invoke(On.Celeste.Player._DreamDashedIntoSolid, (On.Celeste.Player.orig_DreamDashedIntoSolid)(s => s.orig_DreamDashedIntoSolid()), this);

        public bool orig_DreamDashedIntoSolid() => CollideCheck<Solid>();

        public int SummitLaunchUpdate() =>
            (int)On.HookChain.Invoke(On.Celeste.Player._SummitLaunchUpdate, (On.Celeste.Player.orig_SummitLaunchUpdate)(s => s.orig_SummitLaunchUpdate()), this);

        /// <summary>
        /// The stub always returns StSummitLaunch without moving the player, where the game's
        /// update moves the player up and changes state.
        /// </summary>
        public int orig_SummitLaunchUpdate() => StSummitLaunch;

        /// <summary>One step of walking into the next room; true once there (the stand-in is there at once).</summary>
        public bool TransitionTo(Vector2 target, Vector2 direction) =>
            (bool)On.HookChain.Invoke(On.Celeste.Player._TransitionTo, (On.Celeste.Player.orig_TransitionTo)((s, t, d) => s.orig_TransitionTo(t, d)), this, target, direction);

        public bool orig_TransitionTo(Vector2 target, Vector2 direction) {
            Position = target;
            return true;
        }

        /// <summary>Stops at a horizontal room edge.</summary>
        public void OnBoundsH() {
            Speed.X = 0f;
            movementCounter.X = 0f;
        }
    }

    /// <summary>The player's sprite (Monocle.Sprite) in one of the sprite modes; Render runs through its hook.</summary>
    public partial class PlayerSprite : Sprite {
        public PlayerSpriteMode Mode;
        public int HairCount = 4;
        public string spriteName;

        public PlayerSprite(PlayerSpriteMode mode) : base(null, "") {
            Mode = mode;
            spriteName = mode == PlayerSpriteMode.Badeline || mode == PlayerSpriteMode.MadelineAsBadeline ? "badeline" : "player";
        }

        public override void Render() =>
            On.HookChain.Invoke(On.Celeste.PlayerSprite._Render, (On.Celeste.PlayerSprite.orig_Render)(s => s.orig_Render()), this);

        public void orig_Render() => base.Render();
    }

    /// <summary>The player's hair: nodes following the sprite; the look is plain data.</summary>
    public partial class PlayerHair : Component {
        public PlayerSprite Sprite;
        public List<Vector2> Nodes = new List<Vector2>();
        public Facings Facing = Facings.Right;
        public Color Color = Player.NormalHairColor;
        public float Alpha = 1f;
        public bool SimulateMotion = true;
        public Vector2 StepPerSegment = new Vector2(0f, 2f);
        public float StepInFacingPerSegment = 0.5f, StepApproach = 64f, StepYSinePerSegment;

        public PlayerHair(PlayerSprite sprite) : base(true, true) {
            Sprite = sprite;
            for (int i = 0; i < sprite.HairCount; i++) Nodes.Add(Vector2.Zero);
        }

        /// <summary>Puts every node at the entity's position.</summary>
        public void Start() {
            Vector2 at = Entity?.Position ?? Vector2.Zero;
            for (int i = 0; i < Nodes.Count; i++) Nodes[i] = at;
        }

        public void AfterUpdate() {
            while (Nodes.Count < Sprite.HairCount) Nodes.Add(Entity?.Position ?? Vector2.Zero);
            if (Nodes.Count > 0 && Entity != null) Nodes[0] = Entity.Position + new Vector2(0f, -9f);
        }

        public Color GetHairColor(int index) =>
            (Color)On.HookChain.Invoke(On.Celeste.PlayerHair._GetHairColor, (On.Celeste.PlayerHair.orig_GetHairColor)((s, i) => s.orig_GetHairColor(i)), this, index);

        public Color orig_GetHairColor(int index) => Color * Alpha;
    }

    /// <summary>What is left of a dead player: after a second runs DeathAction (or reloads the room).</summary>
    public partial class PlayerDeadBody : Entity {
        public Action DeathAction;
        public Player player;
        public Facings facing;
        public float scale = 1f;
        private float timer = 1f;
        private bool finished;

        /// <summary>
        /// direction is ignored in this stub, so the body does not bounce the way the game's does.
        /// </summary>
        public PlayerDeadBody(Player player, Vector2 direction) : base(player.Position) {
            this.player = player;
            facing = player.Facing;
            Depth = -1000000;
            Tag = Tags.Persistent;
        }

        public override void Update() {
            base.Update();
            if (finished || (timer -= Engine.DeltaTime) > 0f) return;
            End();
        }

        public void End() {
            if (finished) return;
            finished = true;
            Level level = SceneAs<Level>();
            RemoveSelf();
            if (DeathAction != null) DeathAction();
            else level?.Reload();
        }
    }
}
