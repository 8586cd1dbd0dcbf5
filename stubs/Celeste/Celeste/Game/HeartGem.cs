// Stand-in for the game's Celeste.HeartGem and Celeste.Poem: the crystal heart and the poem shown when it is collected (data, no collect animation).
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public partial class HeartGem : Entity {
        public bool IsFake, Collected;
        public SoundEmitter sfx;
        public List<InvisibleBarrier> walls = new List<InvisibleBarrier>();

        public HeartGem(EntityData data, Vector2 offset) : base(data.Position + offset) =>
            On.HookChain.Invoke(On.Celeste.HeartGem._ctor_EntityData_Vector2, (On.Celeste.HeartGem.orig_ctor_EntityData_Vector2)((s, d, o) => s.orig_ctor(d, o)), this, data, offset);

        public void orig_ctor(EntityData data, Vector2 offset) {
            IsFake = data.Bool("fake");
            Collider = new Hitbox(16f, 18f, -8f, -9f);
            Add(new PlayerCollider(OnPlayer));
        }

        /// <summary>
        /// The game's Awake also sets up the heart's sprite and whether it was collected before;
        /// this one only runs the base Awake.
        /// </summary>
        public override void Awake(Scene scene) => base.Awake(scene);

        public void OnPlayer(Player player) {
            if (!Collected) Collect(player);
        }

        public void Collect(Player player) =>
            On.HookChain.Invoke(On.Celeste.HeartGem._Collect, (On.Celeste.HeartGem.orig_Collect)((s, p) => s.orig_Collect(p)), this, player);

        /// <summary>Registers the heart and starts the collect routine (no slowdown or camera work here).</summary>
        public void orig_Collect(Player player) {
            Collected = true;
            AddTag(Tags.FrozenUpdate);
            if (Scene is Level level && !IsFake) {
                level.Session.HeartGem = true;
                SaveData.Instance?.RegisterHeartGem(level.Session.Area);
            }
            Scene?.Add(sfx = new SoundEmitter("event:/game/general/crystalheart_blue_get", Position));
            Add(new Coroutine(CollectRoutine(player)));
        }

        /// <summary>A real heart completes the area, shows its poem until confirmed, then leaves the level; a fake one just goes.</summary>
        private IEnumerator CollectRoutine(Player player) {
            Level level = Scene as Level;
            Visible = false;
            // A fake heart is simply removed here; the game plays a scripted scene with a bird for
            // it.
            if (IsFake || level == null) {
                RemoveSelf();
                yield break;
            }
            level.RegisterAreaComplete();
            yield return null;
            Poem poem = new Poem("", 0, 1f) { Alpha = 0f };
            level.Add(poem);
            while (poem.Alpha < 1f) {
                poem.Alpha = Calc.Approach(poem.Alpha, 1f, Engine.RawDeltaTime * 2f);
                yield return null;
            }
            while (!Input.MenuConfirm.Pressed)
                yield return null;
            sfx?.Source.Param("end", 1f);
            poem.RemoveSelf();
            level.CompleteArea();
        }

        private IEnumerator DoFakeRoutineWithBird(Player player) {
            player.Facing = Facings.Right;
            yield return PlayerStepForward();
        }

        private IEnumerator PlayerStepForward() {
            yield return null;
        }
    }

    public partial class Poem : Entity {
        public string Text;
        public float Alpha = 1f;
        public Color Color;
        public Sprite Heart;

        public Poem(string text, int heartIndex, float heartAlpha) =>
            On.HookChain.Invoke(On.Celeste.Poem._ctor, (On.Celeste.Poem.orig_ctor)((s, t, i, a) => s.orig_ctor(t, i, a)), this, text, heartIndex, heartAlpha);

        public void orig_ctor(string text, int heartIndex, float heartAlpha) {
            Text = text;
            Color = Color.White;
            // The heartIndex argument is ignored and the sprite is blank; the game picks the heart
            // sprite by that index.
            Heart = new Sprite { Color = Color.White * heartAlpha };
            Heart.Play("spin");
            Tag = Tags.HUD;
        }
    }
}
