// Stand-in for the game's base gameplay types: Actor, Platform, Solid, StaticMover, CollisionData, Holdable, Leader, Trigger, SpawnFacingTrigger — plain state, moves stop at solids.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public delegate void Collision(CollisionData data);

    public partial struct CollisionData {
        public Vector2 Direction;
        public Vector2 Moved;
        public Vector2 TargetPosition;
        public Platform Hit;
        public Solid Pusher;
    }

    /// <summary>Something that moves and stops at solids (pixel by pixel, remainders kept in movementCounter).</summary>
    public partial class Actor : Entity {
        public Vector2 movementCounter;
        public Vector2 LiftSpeed;
        public float liftSpeedTimer;

        public Actor(Vector2 position) : base(position) { }

        public Vector2 ExactPosition => Position + movementCounter;

        public bool OnGround(int downCheck = 1) => CollideCheck<Solid>(Position + Vector2.UnitY * downCheck);

        public bool MoveH(float moveH, Collision onCollide = null, Solid pusher = null) {
            movementCounter.X += moveH;
            int move = (int)Math.Round(movementCounter.X, MidpointRounding.ToEven);
            if (move == 0) return false;
            movementCounter.X -= move;
            return MoveHExact(move, onCollide, pusher);
        }

        public bool MoveV(float moveV, Collision onCollide = null, Solid pusher = null) {
            movementCounter.Y += moveV;
            int move = (int)Math.Round(movementCounter.Y, MidpointRounding.ToEven);
            if (move == 0) return false;
            movementCounter.Y -= move;
            return MoveVExact(move, onCollide, pusher);
        }

        public bool MoveHExact(int moveH, Collision onCollide = null, Solid pusher = null) => MoveExact(new Vector2(Math.Sign(moveH), 0f), Math.Abs(moveH), onCollide, pusher);
        public bool MoveVExact(int moveV, Collision onCollide = null, Solid pusher = null) => MoveExact(new Vector2(0f, Math.Sign(moveV)), Math.Abs(moveV), onCollide, pusher);

        private bool MoveExact(Vector2 step, int count, Collision onCollide, Solid pusher) {
            Vector2 target = Position + step * count;
            for (int i = 0; i < count; i++) {
                Solid hit = CollideFirst<Solid>(Position + step);
                if (hit != null) {
                    movementCounter = Vector2.Zero;
                    onCollide?.Invoke(new CollisionData { Direction = step, Moved = step * i, TargetPosition = target, Hit = hit, Pusher = pusher });
                    return true;
                }
                Position += step;
            }
            return false;
        }

        public bool TrySquishWiggle(CollisionData data, int wiggleX = 3, int wiggleY = 3) =>
            (bool)On.HookChain.Invoke(On.Celeste.Actor._TrySquishWiggle_CollisionData_int_int, (On.Celeste.Actor.orig_TrySquishWiggle_CollisionData_int_int)((s, d, x, y) => s.orig_TrySquishWiggle(d, x, y)), this, data, wiggleX, wiggleY);

        /// <summary>Looks for a free spot within the wiggle distances and moves there.</summary>
        public bool orig_TrySquishWiggle(CollisionData data, int wiggleX, int wiggleY) {
            for (int i = 0; i <= wiggleX; i++)
                for (int j = 0; j <= wiggleY; j++)
                    foreach (int sx in new[] { 1, -1 })
                        foreach (int sy in new[] { 1, -1 }) {
                            Vector2 at = Position + new Vector2(i * sx, j * sy);
                            if (!CollideCheck<Solid>(at)) {
                                Position = at;
                                return true;
                            }
                        }
            return false;
        }
    }

    public partial class Platform : Entity {
        public List<StaticMover> staticMovers = new List<StaticMover>();
        public Vector2 LiftSpeed;
        public Platform(Vector2 position, bool safe) : base(position) { }

        public void MoveH(float moveH) => MoveStaticMovers(new Vector2(moveH, 0f));
        public void MoveV(float moveV) => MoveStaticMovers(new Vector2(0f, moveV));

        private void MoveStaticMovers(Vector2 amount) {
            Position += amount;
            foreach (StaticMover mover in staticMovers) mover.Move(amount);
        }
    }

    public partial class Solid : Platform {
        public Solid(Vector2 position, float width, float height, bool safe) : base(position, safe) {
            Collider = new Hitbox(width, height);
        }

        /// <summary>The player standing on top of it (bottom on its top edge), if any.</summary>
        public Player GetPlayerOnTop() {
            Player player = Scene?.Tracker.GetEntity<Player>();
            return player != null && player.Bottom <= Top && player.CollideCheck(this, player.Position + Vector2.UnitY) ? player : null;
        }

        public bool HasPlayerOnTop() => GetPlayerOnTop() != null;
    }

    /// <summary>A component that moves along with the platform it is attached to.</summary>
    public partial class StaticMover : Component {
        public Platform Platform;
        public Action<Vector2> OnMove;

        public StaticMover() : base(false, false) { }

        public void Move(Vector2 amount) {
            if (OnMove != null) OnMove(amount);
            else if (Entity != null) Entity.Position += amount;
        }
    }

    /// <summary>Something the player can carry (Theo, jellyfish).</summary>
    public partial class Holdable : Component {
        public Player Holder;
        public bool SlowFall;

        public Holdable(float cannotHoldDelay = 0.1f) : base(true, false) { }

        public bool IsHeld => Holder != null;

        /// <summary>Whether the player could pick it up now (close enough, not already held).</summary>
        public bool Check(Player player) =>
            Holder == null && Entity != null && Vector2.Distance(player.Center, Entity.Center) <= 16f;
    }

    /// <summary>What trails the player (berries, keys); nothing follows in the stand-in, so storing and restoring across a reload has nothing to move.</summary>
    public partial class Leader : Component {
        public Leader(Vector2 position) : base(true, false) { }

        public static void StoreStrawberries(Leader leader) { }

        public static void RestoreStrawberries(Leader leader) { }
    }

    /// <summary>A rectangle of a room that reacts to the player entering, staying and leaving.</summary>
    public partial class Trigger : Entity {
        public bool Triggered;

        public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset) {
            Collider = new Hitbox(data.Width, data.Height);
            Visible = false;
        }

        public virtual void OnEnter(Player player) => Triggered = true;
        public virtual void OnStay(Player player) { }
        public virtual void OnLeave(Player player) => Triggered = false;
    }

    /// <summary>Makes the player face a given way when spawning inside it.</summary>
    public partial class SpawnFacingTrigger : Entity {
        public Facings Facing;

        public SpawnFacingTrigger(EntityData data, Vector2 offset) : base(data.Position + offset) {
            Collider = new Hitbox(data.Width, data.Height);
            Facing = data.Attr("facing", "Right") == "Left" ? Facings.Left : Facings.Right;
            Visible = Active = false;
        }
    }
}
