// Stand-in for the game's solid blocks and switches (Celeste.CrushBlock, MoveBlock, BounceBlock, DreamBlock, DashSwitch, TouchSwitch + Switch, SwitchGate, ClutterSwitch, CrumbleWallOnRumble, InvisibleBarrier, CassetteBlock, CassetteBlockManager): state as data; hooked methods run through On.Celeste.*, no block movement.
using System.Collections.Generic;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public partial class CrushBlock : Solid {
        public enum Axes { Both, Horizontal, Vertical }

        public bool giant, canActivate = true, canMoveHorizontally, canMoveVertically;
        public Vector2 crushDir;
        public Sprite face;
        public string nextFaceDirection;

        public CrushBlock(EntityData data, Vector2 offset) : base(data.Position + offset, data.Width, data.Height, false) {
            Axes axes = System.Enum.Parse<Axes>(data.Attr("axes", "Both"), true);
            canMoveHorizontally = axes != Axes.Vertical;
            canMoveVertically = axes != Axes.Horizontal;
            giant = data.Width >= 48 && data.Height >= 48 && data.Bool("chillout");
            Add(face = new Sprite());
        }

        public override void Added(Scene scene) =>
            On.HookChain.Invoke(On.Celeste.CrushBlock._Added, (On.Celeste.CrushBlock.orig_Added)((s, sc) => s.orig_Added(sc)), this, scene);

        public void orig_Added(Scene scene) => base.Added(scene);

        public bool CanActivate(Vector2 direction) =>
            (bool)On.HookChain.Invoke(On.Celeste.CrushBlock._CanActivate, (On.Celeste.CrushBlock.orig_CanActivate)((s, d) => s.orig_CanActivate(d)), this, direction);

        public bool orig_CanActivate(Vector2 direction) =>
            (!giant || direction.X > 0f) && canActivate && crushDir != direction &&
            (direction.X == 0f || canMoveHorizontally) && (direction.Y == 0f || canMoveVertically);

        public void Attack(Vector2 direction) =>
            On.HookChain.Invoke(On.Celeste.CrushBlock._Attack, (On.Celeste.CrushBlock.orig_Attack)((s, d) => s.orig_Attack(d)), this, direction);

        /// <summary>Takes the direction and face (the game then starts the crush movement).</summary>
        public void orig_Attack(Vector2 direction) {
            crushDir = direction;
            canActivate = false;
            nextFaceDirection = direction.X < 0f ? "left" : direction.X > 0f ? "right" : direction.Y < 0f ? "up" : "down";
        }
    }

    public partial class MoveBlock : Solid {
        public static ParticleType P_Activate = new ParticleType(), P_Break = new ParticleType(), P_Move = new ParticleType();

        public Color fillColor = Calc.HexToColor("474070");
        public List<Image> topButton = new List<Image>(), leftButton = new List<Image>(), rightButton = new List<Image>();

        /// <summary>
        /// The map's direction and steering settings, which the game's block reads, are ignored
        /// here.
        /// </summary>
        public MoveBlock(EntityData data, Vector2 offset) : base(data.Position + offset, data.Width, data.Height, false) { }
    }

    public partial class BounceBlock : Solid {
        public enum States { Waiting, WindingUp, Bouncing, BounceEnd, Broken }

        public static ParticleType P_FireBreak = new ParticleType(), P_IceBreak = new ParticleType();

        public States state;
        public bool shaking, reformed = true, iceMode, iceModeNext;
        public float reappearFlash;
        public Vector2 shakeAmount, startPos;

        public BounceBlock(EntityData data, Vector2 offset) : base(data.Position + offset, data.Width, data.Height, false) => startPos = Position;

        public override void Added(Scene scene) {
            base.Added(scene);
            if (scene is Level level) iceMode = iceModeNext = level.Session.CoreMode == Session.CoreModes.Cold;
        }

        public void CheckModeChange() {
            if (iceModeNext != iceMode) {
                iceMode = iceModeNext;
                ToggleSprite();
            }
        }

        /// <summary>
        /// Empty here, while the game swaps between the fire and ice sprites.
        /// </summary>
        public void ToggleSprite() { }

        /// <summary>
        /// Empty here, while the game emits particles as the block reforms.
        /// </summary>
        public void ReformParticles() { }

        public partial class BreakDebris : Entity {
            public Vector2 speed;
            public bool ice;

            public BreakDebris Init(Vector2 position, Vector2 direction, bool ice) {
                Position = position;
                speed = direction * 80f;
                this.ice = ice;
                return this;
            }
        }

        public partial class RespawnDebris : Entity {
            public Vector2 from, to;
            public float duration;
            public bool ice;

            public RespawnDebris Init(Vector2 from, Vector2 to, bool ice, float duration) {
                Position = this.from = from;
                this.to = to;
                this.ice = ice;
                this.duration = duration;
                return this;
            }
        }
    }

    public partial class DreamBlock : Solid {
        public bool playerHasDreamDash;

        public DreamBlock(EntityData data, Vector2 offset) : base(data.Position + offset, data.Width, data.Height, true) { }
    }

    public partial class DashSwitch : Solid {
        public bool pressed;

        public DashSwitch(Vector2 position, float width, float height) : base(position, width, height, true) { }
    }

    public partial class Switch : Component {
        public bool Activated;

        /// <summary>
        /// groundReset is dropped, unlike the game, which keeps it as the switch's GroundReset
        /// setting.
        /// </summary>
        public Switch(bool groundReset) : base(true, false) { }

        public bool Activate() {
            if (Activated) return false;
            Activated = true;
            return true;
        }
    }

    public partial class TouchSwitch : Entity {
        public Switch Switch;
        public Sprite icon;

        /// <summary>
        /// No PlayerCollider is added, so touching does nothing, while the game's touch switch
        /// activates on contact.
        /// </summary>
        public TouchSwitch(Vector2 position) : base(position) {
            Collider = new Hitbox(16f, 16f, -8f, -8f);
            Add(Switch = new Switch(false));
            Add(icon = new Sprite());
        }
    }

    public partial class SwitchGate : Solid {
        public SwitchGate(EntityData data, Vector2 offset) : base(data.Position + offset, data.Width, data.Height, false) { }
    }

    public partial class ClutterSwitch : Solid {
        public bool pressed;

        public ClutterSwitch(EntityData data, Vector2 offset) : base(data.Position + offset, 32f, 16f, true) { }

        public override void Update() =>
            On.HookChain.Invoke(On.Celeste.ClutterSwitch._Update, (On.Celeste.ClutterSwitch.orig_Update)(s => s.orig_Update()), this);

        public void orig_Update() => base.Update();

        private void OnDashed(Player player, Vector2 direction) {
            if (direction == Vector2.UnitY) pressed = true;
        }
    }

    public partial class CrumbleWallOnRumble : Solid {
        public CrumbleWallOnRumble(EntityData data, Vector2 offset, EntityID id) : base(data.Position + offset, data.Width, data.Height, true) { }
    }

    public partial class InvisibleBarrier : Solid {
        public InvisibleBarrier(Vector2 position, float width, float height) : base(position, width, height, true) => Visible = false;
    }

    public partial class CassetteBlock : Solid {
        public List<Image> solid = new List<Image>(), pressed = new List<Image>();
        public int blockHeight = 2, Index;

        public CassetteBlock(EntityData data, Vector2 offset, EntityID id) : base(data.Position + offset, data.Width, data.Height, false) => Index = data.Int("index");
    }

    public partial class CassetteBlockManager : Entity {
        public EventInstance sfx;
        public bool isLevelMusic;
        public int leadBeats, beatIndex;

        public CassetteBlockManager() => Tag = Tags.Global;

        public override void Update() =>
            On.HookChain.Invoke(On.Celeste.CassetteBlockManager._Update, (On.Celeste.CassetteBlockManager.orig_Update)(s => s.orig_Update()), this);

        public void orig_Update() => base.Update();

        public int GetSixteenthNote() => beatIndex;
    }
}
