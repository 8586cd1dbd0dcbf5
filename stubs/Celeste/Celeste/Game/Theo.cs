// Stand-in for the game's Celeste.TheoCrystal, TempleGate and TheoPhone: their state as data; hooked methods run through On.Celeste.*, no physics.
using System.Collections;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public partial class TheoCrystal : Actor {
        public Holdable Hold;
        public Vector2 Speed, previousPosition;

        public TheoCrystal(Vector2 position) : base(position) {
            previousPosition = position;
            Collider = new Hitbox(8f, 10f, -4f, -10f);
            Add(Hold = new Holdable());
        }

        public Level Level => Scene as Level;

        /// <summary>
        /// Only the position is recorded and Speed is never applied, so the crystal does not fall
        /// or move as the game's does.
        /// </summary>
        public override void Update() {
            base.Update();
            previousPosition = ExactPosition;
        }

        public void Die() =>
            On.HookChain.Invoke(On.Celeste.TheoCrystal._Die, (On.Celeste.TheoCrystal.orig_Die)(s => s.orig_Die()), this);

        /// <summary>
        /// The game's Die plays a death effect and kills the player too; here the crystal is only
        /// removed from the scene.
        /// </summary>
        public void orig_Die() => RemoveSelf();

        public void HitSpinner(Entity spinner) =>
            On.HookChain.Invoke(On.Celeste.TheoCrystal._HitSpinner, (On.Celeste.TheoCrystal.orig_HitSpinner)((s, e) => s.orig_HitSpinner(e)), this, spinner);

        public void orig_HitSpinner(Entity spinner) {
            if (!Hold.IsHeld && Speed == Vector2.Zero)
                Speed = new Vector2(X < spinner.X ? -120f : 120f, -30f);
        }
    }

    public partial class TempleGate : Solid {
        public enum Types { NearestSwitch, CloseBehindPlayer, CloseBehindPlayerAlways, HoldingTheo, TouchSwitches, CloseBehindPlayerAndTheo }

        public Types Type;
        public string LevelID;
        public Hitbox Hitbox;
        public Vector2 holdingCheckFrom;
        public bool open;
        public float drawHeight;

        public TempleGate(EntityData data, Vector2 offset, string levelID) : base(data.Position + offset, 8f, data.Height, true) {
            Type = System.Enum.Parse<Types>(data.Attr("type", "NearestSwitch"), true);
            LevelID = levelID;
            Collider = Hitbox = new Hitbox(8f, data.Height);
            drawHeight = data.Height;
            holdingCheckFrom = Position + new Vector2(4f, data.Height / 2f);
        }

        public override void Awake(Scene scene) =>
            On.HookChain.Invoke(On.Celeste.TempleGate._Awake, (On.Celeste.TempleGate.orig_Awake)((s, sc) => s.orig_Awake(sc)), this, scene);

        public void orig_Awake(Scene scene) {
            base.Awake(scene);
            if (Type == Types.HoldingTheo && TheoIsNearby()) StartOpen();
        }

        /// <summary>
        /// Unlike the game's gate, Update never opens, closes or animates the gate by its Type, so
        /// open changes only through the methods below.
        /// </summary>
        public override void Update() => base.Update();

        public void Open() => open = true;

        public void StartOpen() {
            open = true;
            drawHeight = 4f;
        }

        public void Close() => open = false;

        public bool TheoIsNearby() =>
            (bool)On.HookChain.Invoke(On.Celeste.TempleGate._TheoIsNearby, (On.Celeste.TempleGate.orig_TheoIsNearby)(s => s.orig_TheoIsNearby()), this);

        public bool orig_TheoIsNearby() {
            TheoCrystal theo = Scene?.Tracker.GetEntity<TheoCrystal>();
            return theo == null || theo.X > X + 10f || Vector2.DistanceSquared(holdingCheckFrom, theo.Center) < (open ? 6400f : 4096f);
        }

        private IEnumerator CloseBehindPlayer() {
            yield return null;
            Close();
        }

        private IEnumerator CloseBehindPlayerAndTheo() {
            yield return null;
            Close();
        }
    }

    public partial class TheoPhone : Entity {
        public TheoPhone(Vector2 position) : base(position) { }
    }
}
