// Stand-in for the game's collectables Celeste.Strawberry, Key, LockBlock, Cassette, SummitGem and TotalStrawberriesDisplay (data and plain pick-up, no animation).
using System.Collections;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public partial class Strawberry : Entity {
        public EntityID ID;
        public bool Golden, collected;

        public Strawberry(EntityData data, Vector2 offset, EntityID gid) : base(data.Position + offset) =>
            On.HookChain.Invoke(On.Celeste.Strawberry._ctor, (On.Celeste.Strawberry.orig_ctor)((s, d, o, g) => s.orig_ctor(d, o, g)), this, data, offset, gid);

        public void orig_ctor(EntityData data, Vector2 offset, EntityID gid) {
            ID = gid;
            Golden = data.Name == "goldenBerry";
            Collider = new Hitbox(14f, 14f, -7f, -7f);
            Add(new PlayerCollider(OnPlayer));
        }

        public void OnPlayer(Player player) =>
            On.HookChain.Invoke(On.Celeste.Strawberry._OnPlayer, (On.Celeste.Strawberry.orig_OnPlayer)((s, p) => s.orig_OnPlayer(p)), this, player);

        /// <summary>Collected at once (the game first lets it follow the player).</summary>
        public void orig_OnPlayer(Player player) {
            if (!collected) OnCollect();
        }

        public void OnCollect() =>
            On.HookChain.Invoke(On.Celeste.Strawberry._OnCollect, (On.Celeste.Strawberry.orig_OnCollect)(s => s.orig_OnCollect()), this);

        /// <summary>
        /// Only the save data is updated; the game also records the ID in the session's collected
        /// strawberries.
        /// </summary>
        public void orig_OnCollect() {
            collected = true;
            if (Scene is Level level) SaveData.Instance?.AddStrawberry(level.Session.Area, ID, Golden);
            RemoveSelf();
        }
    }

    public partial class Key : Entity {
        public EntityID ID;
        public Vector2[] nodes;

        public Key(EntityData data, Vector2 offset, EntityID id) : base(data.Position + offset) =>
            On.HookChain.Invoke(On.Celeste.Key._ctor_EntityData_Vector2_EntityID, (On.Celeste.Key.orig_ctor_EntityData_Vector2_EntityID)((s, d, o, i) => s.orig_ctor(d, o, i)), this, data, offset, id);

        public Key(Vector2 position, EntityID id, Vector2[] nodes) : base(position) {
            ID = id;
            this.nodes = nodes;
            Collider = new Hitbox(12f, 12f, -6f, -6f);
        }

        public void orig_ctor(EntityData data, Vector2 offset, EntityID id) {
            ID = id;
            nodes = data.Nodes;
            Collider = new Hitbox(12f, 12f, -6f, -6f);
            Add(new PlayerCollider(OnPlayer));
        }

        public void OnPlayer(Player player) =>
            On.HookChain.Invoke(On.Celeste.Key._OnPlayer, (On.Celeste.Key.orig_OnPlayer)((s, p) => s.orig_OnPlayer(p)), this, player);

        /// <summary>The game makes the key follow the player; here it is only picked up once.</summary>
        public void orig_OnPlayer(Player player) => Collidable = false;
    }

    public partial class LockBlock : Solid {
        public EntityID ID;

        public LockBlock(EntityData data, Vector2 offset, EntityID id) : base(data.Position + offset, 32f, 32f, false) => ID = id;

        public void OnPlayer(Player player) =>
            On.HookChain.Invoke(On.Celeste.LockBlock._OnPlayer, (On.Celeste.LockBlock.orig_OnPlayer)((s, p) => s.orig_OnPlayer(p)), this, player);

        /// <summary>Opens: the block goes away (the game uses up a following key first).</summary>
        public void orig_OnPlayer(Player player) => RemoveSelf();
    }

    public partial class Cassette : Entity {
        /// <summary>
        /// No PlayerCollider is added, so OnPlayer runs only when called directly; the game's
        /// cassette adds one.
        /// </summary>
        public Cassette(EntityData data, Vector2 offset) : base(data.Position + offset) => Collider = new Hitbox(16f, 16f, -8f, -8f);

        public void OnPlayer(Player player) {
            Collidable = false;
            Add(new Coroutine(CollectRoutine(player)));
        }

        public IEnumerator CollectRoutine(Player player) =>
            (IEnumerator)On.HookChain.Invoke(On.Celeste.Cassette._CollectRoutine, (On.Celeste.Cassette.orig_CollectRoutine)((s, p) => s.orig_CollectRoutine(p)), this, player);

        public IEnumerator orig_CollectRoutine(Player player) {
            if (Scene is Level level) {
                level.Session.Cassette = true;
                SaveData.Instance?.RegisterCassette(level.Session.Area);
            }
            yield return null;
            RemoveSelf();
        }
    }

    public partial class SummitGem : Entity {
        public int GemID;
        public EntityID GID;

        public SummitGem(EntityData data, Vector2 position, EntityID gid) : base(data.Position + position) =>
            On.HookChain.Invoke(On.Celeste.SummitGem._ctor, (On.Celeste.SummitGem.orig_ctor)((s, d, p, g) => s.orig_ctor(d, p, g)), this, data, position, gid);

        public void orig_ctor(EntityData data, Vector2 position, EntityID gid) {
            GID = gid;
            GemID = data.Int("gem");
            Collider = new Hitbox(12f, 12f, -6f, -6f);
        }

        public void OnPlayer(Player player) {
            Collidable = false;
            Add(new Coroutine(SmashRoutine(player, SceneAs<Level>())));
        }

        public IEnumerator SmashRoutine(Player player, Level level) =>
            (IEnumerator)On.HookChain.Invoke(On.Celeste.SummitGem._SmashRoutine, (On.Celeste.SummitGem.orig_SmashRoutine)((s, p, l) => s.orig_SmashRoutine(p, l)), this, player, level);

        public IEnumerator orig_SmashRoutine(Player player, Level level) {
            Visible = false;
            SaveData.Instance?.RegisterSummitGem(GemID);
            yield return null;
            RemoveSelf();
        }
    }

    public partial class TotalStrawberriesDisplay : Entity {
        public override void Render() =>
            On.HookChain.Invoke(On.Celeste.TotalStrawberriesDisplay._Render, (On.Celeste.TotalStrawberriesDisplay.orig_Render)(s => s.orig_Render()), this);

        public void orig_Render() => base.Render();
    }
}
