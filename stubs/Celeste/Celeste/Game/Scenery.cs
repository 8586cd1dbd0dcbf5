// Stand-in for the game's scenery and hazards the mod names (Celeste.Torch, BloomPoint, Lamp, HangingLamp, Wire, Decal, FloatingDebris, CrystalStaticSpinner, DustStaticSpinner, ReflectionTentacles, Lightning, LightningRenderer, DreamMirror, WindController, HeartGemDoor): state as data, no drawing.
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public partial class BloomPoint : Component {
        public Vector2 Position;
        public float Alpha, Radius;

        public BloomPoint(float alpha, float radius) : base(false, true) {
            Alpha = alpha;
            Radius = radius;
        }
    }

    public partial class Torch : Entity {
        public bool lit, startLit;
        public VertexLight light;
        public BloomPoint bloom;

        public Torch(EntityData data, Vector2 offset, EntityID id) : base(data.Position + offset) {
            lit = startLit = data.Bool("startLit");
            Add(light = new VertexLight(Vector2.Zero, Color.LightSeaGreen, 1f, 48, 64) { Visible = lit });
            Add(bloom = new BloomPoint(0.5f, 8f) { Visible = lit });
        }
    }

    public partial class Lamp : Entity { }

    public partial class HangingLamp : Entity { }

    public partial class Wire : Entity { }

    public partial class Decal : Entity { }

    public partial class FloatingDebris : Entity { }

    public partial class CrystalStaticSpinner : Entity {
        public partial class Border : Entity { }
    }

    public partial class DustStaticSpinner : Entity { }

    public partial class ReflectionTentacles : Entity { }

    public partial class Lightning : Entity {
        /// <summary>
        /// The node and moveTime are ignored, so this lightning never moves; it is only a hitbox.
        /// </summary>
        public Lightning(Vector2 position, int width, int height, Vector2? node, float moveTime) : base(position) => Collider = new Hitbox(width, height);
    }

    public partial class LightningRenderer : Entity {
        public List<Lightning> list = new List<Lightning>();

        public void Track(Lightning block) => list.Add(block);
    }

    public partial class DreamMirror : Entity {
        public bool smashed;
        public Image frame, mirror;

        public DreamMirror(Vector2 position) : base(position) {
            Add(frame = new Image(null));
            Add(mirror = new Image(null));
        }

        public override void Render() =>
            On.HookChain.Invoke(On.Celeste.DreamMirror._Render, (On.Celeste.DreamMirror.orig_Render)(s => s.orig_Render()), this);

        public void orig_Render() => base.Render();
    }

    public partial class WindController : Entity {
        public enum Patterns { None, Left, Right, LeftStrong, RightStrong, LeftOnOff, RightOnOff, LeftOnOffFast, RightOnOffFast, Alternating, LeftGemsOnly, RightCrazy, Down, Up, Space }

        public Patterns pattern;
        public Vector2 targetSpeed;

        /// <summary>
        /// pattern is only stored: targetSpeed stays zero unless set elsewhere, where the game
        /// derives the wind from the pattern.
        /// </summary>
        public WindController(Patterns pattern) {
            this.pattern = pattern;
            Tag = Tags.TransitionUpdate;
        }

        public override void Update() {
            base.Update();
            if (Scene is Level level) level.Wind = targetSpeed;
        }

        public void SnapWind() {
            if (Scene is Level level) level.Wind = targetSpeed;
        }
    }

    public partial class HeartGemDoor : Entity {
        public int Requires;

        public HeartGemDoor(EntityData data, Vector2 offset) : base(data.Position + offset) {
            Requires = data.Int("requires");
            Size = data.Width;
        }

        public int Size { get; }

        public override void Awake(Scene scene) {
            base.Awake(scene);
            Add(new Coroutine(Routine()));
        }

        /// <summary>
        /// The routine waits one frame and ends, so this door never checks the heart count and
        /// never opens, as the game's does.
        /// </summary>
        private IEnumerator Routine() {
            yield return null;
        }
    }
}
