// Stand-in for Monocle.Entity: position, collider, tag, depth and components, with the scene lifecycle (Added/Awake/Update/Render/Removed).
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Monocle {
    public partial class Entity : IEnumerable<Component> {
        public bool Active = true, Visible = true, Collidable = true;
        public Vector2 Position;
        public Scene Scene;
        public ComponentList Components;
        public int Tag;
        public global::Celeste.EntityData SourceData;
        internal double actualDepth;
        private int depth;
        private Collider collider;

        public Entity(Vector2 position) {
            Position = position;
            Components = new ComponentList(this);
        }

        public Entity() : this(Vector2.Zero) { }

        public virtual void SceneBegin(Scene scene) { }
        public virtual void SceneEnd(Scene scene) {
            foreach (Component component in Components.ToArray())
                component.SceneEnd(scene);
        }

        public virtual void Awake(Scene scene) {
            foreach (Component component in Components.ToArray())
                component.EntityAwake();
        }

        public virtual void Added(Scene scene) {
            Scene = scene;
            foreach (Component component in Components.ToArray())
                component.EntityAdded(scene);
        }

        public virtual void Removed(Scene scene) {
            foreach (Component component in Components.ToArray())
                component.EntityRemoved(scene);
            Scene = null;
        }

        public virtual void Update() => Components.Update();
        public virtual void Render() => Components.Render();
        public virtual void DebugRender(Camera camera) {
            Collider?.Render(camera, Collidable ? Color.Red : Color.DarkRed);
            Components.DebugRender(camera);
        }

        public int Depth {
            get => depth;
            set {
                depth = value;
                // actualDepth is just the depth here, whereas Monocle's scene gives equal depths
                // small distinct offsets. Ties still keep their current list order, because
                // EntityList's sort is stable.
                actualDepth = value;
                if (Scene != null)
                    Scene.Entities.MarkUnsorted();
            }
        }

        public Collider Collider {
            get => collider;
            set {
                if (value == collider)
                    return;
                collider?.Removed();
                collider = value;
                collider?.Added(this);
            }
        }

        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        public float Width => collider?.Width ?? 0f;
        public float Height => collider?.Height ?? 0f;
        public float Left { get => collider == null ? X : X + collider.Left; set => X = collider == null ? value : value - collider.Left; }
        public float Right { get => collider == null ? X : X + collider.Right; set => X = collider == null ? value : value - collider.Right; }
        public float Top { get => collider == null ? Y : Y + collider.Top; set => Y = collider == null ? value : value - collider.Top; }
        public float Bottom { get => collider == null ? Y : Y + collider.Bottom; set => Y = collider == null ? value : value - collider.Bottom; }
        public float CenterX { get => collider == null ? X : X + collider.CenterX; set => X = collider == null ? value : value - collider.CenterX; }
        public float CenterY { get => collider == null ? Y : Y + collider.CenterY; set => Y = collider == null ? value : value - collider.CenterY; }
        public Vector2 Center { get => new Vector2(CenterX, CenterY); set { CenterX = value.X; CenterY = value.Y; } }

        public bool TagCheck(int tag) => (Tag & tag) != 0;
        public void AddTag(int tag) => Tag |= tag;

        public void Add(Component component) => Components.Add(component);
        public void Remove(Component component) => Components.Remove(component);
        public void Add(params Component[] components) {
            foreach (Component component in components)
                Components.Add(component);
        }

        public T Get<T>() where T : Component => Components.Get<T>();

        public void RemoveSelf() => Scene?.Entities.Remove(this);

        public T SceneAs<T>() where T : Scene => Scene as T;

        /// <summary>
        /// This also requires this entity to be Collidable. Monocle's Collide.Check looks only at
        /// the other entity's flag, so a non-collidable entity can still find collisions there.
        /// </summary>
        public bool CollideCheck(Entity other) =>
            other != this && Collidable && other.Collidable && collider != null && other.Collider != null && collider.Collide(other.Collider);

        public bool CollideCheck(Entity other, Vector2 at) {
            Vector2 old = Position;
            Position = at;
            bool result = CollideCheck(other);
            Position = old;
            return result;
        }

        public T CollideFirst<T>() where T : Entity {
            if (Scene == null)
                return null;
            foreach (Entity entity in Scene.Tracker.GetEntities<T>())
                if (CollideCheck(entity))
                    return (T)entity;
            return null;
        }

        public T CollideFirst<T>(Vector2 at) where T : Entity {
            Vector2 old = Position;
            Position = at;
            T result = CollideFirst<T>();
            Position = old;
            return result;
        }

        public bool CollideCheck<T>() where T : Entity => CollideFirst<T>() != null;
        public bool CollideCheck<T>(Vector2 at) where T : Entity => CollideFirst<T>(at) != null;

        public IEnumerator<Component> GetEnumerator() => Components.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
