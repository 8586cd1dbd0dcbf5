// Stand-in for the game's visual effects (Celeste.TrailManager + Snapshot, Dust, SlashFx, SpeedRing, DeathEffect, AbsorbOrb): effects are entities/components that last their duration and draw nothing; hooked calls run through On.Celeste.*.
using System;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public partial class TrailManager : Entity {
        public partial class Snapshot : Entity {
            public Image Sprite;
            public PlayerHair Hair;
            public Vector2 SpriteScale;
            public Color Color;
            public float Percent, Duration;
            public bool UseRawDeltaTime;

            public override void Update() {
                base.Update();
                Percent += (UseRawDeltaTime ? Engine.RawDeltaTime : Engine.DeltaTime) / Duration;
                if (Percent >= 1f) RemoveSelf();
            }
        }

        public static Snapshot Add(Vector2 position, Image sprite, PlayerHair hair, Vector2 scale, Color color, int depth, float duration = 1f, bool frozenUpdate = false, bool useRawDeltaTime = false) =>
            (Snapshot)On.HookChain.Invoke(On.Celeste.TrailManager._Add_Vector2_Image_PlayerHair_Vector2_Color_int_float_bool_bool,
                (On.Celeste.TrailManager.orig_Add_Vector2_Image_PlayerHair_Vector2_Color_int_float_bool_bool)orig_Add,
                position, sprite, hair, scale, color, depth, duration, frozenUpdate, useRawDeltaTime);

        /// <summary>Adds a snapshot of the sprite (and hair) to the current scene for the duration.</summary>
        public static Snapshot orig_Add(Vector2 position, Image sprite, PlayerHair hair, Vector2 scale, Color color, int depth, float duration, bool frozenUpdate, bool useRawDeltaTime) {
            Snapshot snapshot = new Snapshot { Position = position, Sprite = sprite, Hair = hair, SpriteScale = scale, Color = color, Depth = depth, Duration = duration, UseRawDeltaTime = useRawDeltaTime };
            if (frozenUpdate) snapshot.AddTag(Tags.FrozenUpdate);
            // The game keeps its snapshots pooled inside a TrailManager entity; this stub makes a
            // new Snapshot on each call and adds it to Engine.Scene, so with no scene the snapshot
            // is returned but never updates or expires.
            Engine.Scene?.Add(snapshot);
            return snapshot;
        }
    }

    public static partial class Dust {
        /// <summary>
        /// Both bursts end in empty originals here, so no particles appear; the game emits dust
        /// particles into the level's particle systems.
        /// </summary>
        public static void Burst(Vector2 position, float direction, int count = 1, ParticleType particleType = null) =>
            On.HookChain.Invoke(On.Celeste.Dust._Burst_Vector2_float_int_ParticleType,
                (On.Celeste.Dust.orig_Burst_Vector2_float_int_ParticleType)((p, d, c, t) => { }), position, direction, count, particleType);

        public static void BurstFG(Vector2 position, float direction, int count = 1, float range = 4f, ParticleType particleType = null) =>
            On.HookChain.Invoke(On.Celeste.Dust._BurstFG,
                (On.Celeste.Dust.orig_BurstFG)((p, d, c, r, t) => { }), position, direction, count, range, particleType);
    }

    public partial class SlashFx : Entity {
        public Vector2 Direction;

        public static SlashFx Burst(Vector2 position, float direction) =>
            (SlashFx)On.HookChain.Invoke(On.Celeste.SlashFx._Burst, (On.Celeste.SlashFx.orig_Burst)orig_Burst, position, direction);

        public static SlashFx orig_Burst(Vector2 position, float direction) {
            SlashFx fx = new SlashFx { Position = position, Direction = Calc.AngleToVector(direction, 1f) };
            // Removed after a fixed 0.2 seconds here; the game's SlashFx plays a slash animation
            // and is removed when it finishes.
            fx.Add(new Coroutine(Lifetime(fx, 0.2f)));
            Engine.Scene?.Add(fx);
            return fx;
        }

        internal static System.Collections.IEnumerator Lifetime(Entity entity, float seconds) {
            yield return seconds;
            entity.RemoveSelf();
        }
    }

    public partial class SpeedRing : Entity {
        public float Angle;
        public Color Tint;

        public SpeedRing Init(Vector2 position, float angle, Color color) =>
            (SpeedRing)On.HookChain.Invoke(On.Celeste.SpeedRing._Init, (On.Celeste.SpeedRing.orig_Init)((s, p, a, c) => s.orig_Init(p, a, c)), this, position, angle, color);

        public SpeedRing orig_Init(Vector2 position, float angle, Color color) {
            Position = position;
            Angle = angle;
            Tint = color;
            Add(new Coroutine(SlashFx.Lifetime(this, 0.4f)));
            return this;
        }
    }

    public partial class DeathEffect : Component {
        public Vector2 Position;
        public Color Color;
        public float Percent, Duration = 0.834f;
        public Action OnEnd;
        public Action<float> OnUpdate;

        public DeathEffect(Color color, Vector2? offset = null) : base(true, true) {
            Color = color;
            Position = offset ?? Vector2.Zero;
        }

        public override void Update() {
            base.Update();
            if (Percent > 1f) {
                RemoveSelf();
                OnEnd?.Invoke();
            }
            Percent = Calc.Approach(Percent, 1.2f, Engine.DeltaTime / Duration);
            OnUpdate?.Invoke(Percent);
        }

        /// <summary>Draws the burst at a stage (nothing to draw here).</summary>
        public static void Draw(Vector2 position, Color color, float ease) { }
    }

    public partial class AbsorbOrb : Entity {
        public Entity AbsorbInto;
        public Vector2? AbsorbTarget;

        public AbsorbOrb(Vector2 position, Entity into = null, Vector2? absorbTarget = null) : base(position) {
            AbsorbInto = into;
            AbsorbTarget = absorbTarget;
            // Here the orb only waits one second and removes itself; the game's AbsorbOrb flies
            // toward its target entity or point first.
            Add(new Coroutine(SlashFx.Lifetime(this, 1f)));
        }
    }
}
