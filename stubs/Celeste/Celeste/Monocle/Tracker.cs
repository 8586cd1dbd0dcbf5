// Stand-in for Monocle.Tracker: the scene's entities and components by type (each is filed under its class and every base class below Entity/Component).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Monocle {
    public partial class Tracker {
        public Dictionary<Type, List<Entity>> Entities = new Dictionary<Type, List<Entity>>();
        public Dictionary<Type, List<Component>> Components = new Dictionary<Type, List<Component>>();

        private static IEnumerable<Type> Chain(Type type, Type root) {
            for (; type != null && type != root; type = type.BaseType)
                yield return type;
        }

        internal void EntityAdded(Entity entity) {
            foreach (Type type in Chain(entity.GetType(), typeof(Entity)))
                if (!Entities.TryGetValue(type, out List<Entity> list))
                    Entities[type] = new List<Entity> { entity };
                else if (!list.Contains(entity))
                    list.Add(entity);
            foreach (Component component in entity.Components)
                ComponentAdded(component);
        }

        internal void EntityRemoved(Entity entity) {
            foreach (Type type in Chain(entity.GetType(), typeof(Entity)))
                if (Entities.TryGetValue(type, out List<Entity> list))
                    list.Remove(entity);
            foreach (Component component in entity.Components)
                ComponentRemoved(component);
        }

        internal void ComponentAdded(Component component) {
            foreach (Type type in Chain(component.GetType(), typeof(Component)))
                if (!Components.TryGetValue(type, out List<Component> list))
                    Components[type] = new List<Component> { component };
                else if (!list.Contains(component))
                    list.Add(component);
        }

        internal void ComponentRemoved(Component component) {
            foreach (Type type in Chain(component.GetType(), typeof(Component)))
                if (Components.TryGetValue(type, out List<Component> list))
                    list.Remove(component);
        }

        /// <summary>
        /// For a type with no list, this stub returns a new empty list that is not stored, so
        /// adding to it changes nothing; Monocle throws for an untracked type.
        /// </summary>
        public List<Entity> GetEntities<T>() where T : Entity =>
            Entities.TryGetValue(typeof(T), out List<Entity> list) ? list : new List<Entity>();

        public List<Entity> GetEntitiesCopy<T>() where T : Entity => new List<Entity>(GetEntities<T>());

        public T GetEntity<T>() where T : Entity => (T)GetEntities<T>().FirstOrDefault();

        public List<Component> GetComponents<T>() where T : Component =>
            Components.TryGetValue(typeof(T), out List<Component> list) ? list : new List<Component>();

        public T GetComponent<T>() where T : Component => (T)GetComponents<T>().FirstOrDefault();
    }

    // Stand-in for Monocle.TrackedAttribute: marks a type the Tracker lists (here every entity and component type is listed).
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class TrackedAttribute : Attribute {
        public bool Inherited;

        public TrackedAttribute(bool inherited = false) {
            Inherited = inherited;
        }
    }
}
