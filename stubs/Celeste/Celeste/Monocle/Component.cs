// Stand-in for Monocle.Component and ComponentList: parts of an entity, updated and rendered with it and tracked by the scene's Tracker.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Monocle {
    public partial class Component {
        public Entity Entity;
        public bool Active, Visible;

        public Component(bool active, bool visible) {
            Active = active;
            Visible = visible;
        }

        public Scene Scene => Entity?.Scene;

        public virtual void Added(Entity entity) {
            Entity = entity;
        }

        public virtual void Removed(Entity entity) {
            Entity = null;
        }

        public virtual void EntityAdded(Scene scene) { }
        public virtual void EntityRemoved(Scene scene) { }
        public virtual void SceneEnd(Scene scene) { }
        public virtual void EntityAwake() { }
        public virtual void Update() { }
        public virtual void Render() { }
        public virtual void DebugRender(Camera camera) { }

        public void RemoveSelf() => Entity?.Remove(this);

        public T SceneAs<T>() where T : Scene => Scene as T;
    }

    public partial class ComponentList : IEnumerable<Component> {
        public Entity Entity;
        private readonly List<Component> components = new List<Component>();

        internal ComponentList(Entity entity) {
            Entity = entity;
        }

        public int Count => components.Count;
        public Component this[int index] => components[index];

        public void Add(Component component) {
            if (component == null || components.Contains(component))
                return;
            // The component joins the list at once. Monocle's ComponentList instead queues adds
            // and removes made while it is locked during an update, and applies them afterwards.
            components.Add(component);
            component.Entity = Entity;
            component.Added(Entity);
            Entity.Scene?.Tracker.ComponentAdded(component);
        }

        public void Remove(Component component) {
            if (!components.Remove(component))
                return;
            Entity.Scene?.Tracker.ComponentRemoved(component);
            component.Removed(Entity);
            component.Entity = null;
        }

        public void Update() {
            foreach (Component component in components.ToArray())
                if (component.Active && component.Entity == Entity)
                    component.Update();
        }

        public void Render() {
            foreach (Component component in components.ToArray())
                if (component.Visible && component.Entity == Entity)
                    component.Render();
        }

        public void DebugRender(Camera camera) {
            foreach (Component component in components.ToArray())
                component.DebugRender(camera);
        }

        public T Get<T>() where T : Component => components.OfType<T>().FirstOrDefault();
        public IEnumerable<T> GetAll<T>() where T : Component => components.OfType<T>().ToList();
        public Component[] ToArray() => components.ToArray();

        public IEnumerator<Component> GetEnumerator() => components.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
