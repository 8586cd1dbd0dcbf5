// Stand-in for Monocle.EntityList: a scene's entities; adds and removes are queued and applied (Added/Awake, Removed, tracker) in UpdateLists.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Monocle {
    public partial class EntityList : IEnumerable<Entity> {
        public Scene Scene;
        public List<Entity> ToAdd = new List<Entity>();
        private readonly List<Entity> ToRemove = new List<Entity>();
        private readonly List<Entity> entities = new List<Entity>();
        private readonly HashSet<Entity> current = new HashSet<Entity>();
        private bool unsorted;

        internal EntityList(Scene scene) {
            Scene = scene;
        }

        public int Count => entities.Count;
        public Entity this[int index] => entities[index];

        internal void MarkUnsorted() => unsorted = true;

        public void Add(Entity entity) {
            if (!ToAdd.Contains(entity) && !current.Contains(entity))
                ToAdd.Add(entity);
        }

        public void Remove(Entity entity) {
            // An entity still waiting in ToAdd can be queued for removal here. Monocle's
            // EntityList ignores Remove until the entity is actually in its list.
            if (!ToRemove.Contains(entity) && (current.Contains(entity) || ToAdd.Contains(entity)))
                ToRemove.Add(entity);
        }

        public void Add(IEnumerable<Entity> entities) {
            foreach (Entity entity in entities)
                Add(entity);
        }

        public void UpdateLists() {
            if (ToAdd.Count > 0) {
                List<Entity> adding = new List<Entity>(ToAdd);
                ToAdd.Clear();
                foreach (Entity entity in adding) {
                    if (!current.Add(entity))
                        continue;
                    entities.Add(entity);
                    entity.Scene = Scene;
                    Scene.Tracker.EntityAdded(entity);
                    entity.Added(Scene);
                }
                unsorted = true;
                // New entities are woken here, before this pass's removals and depth sort.
                // Monocle's EntityList runs Awake only after both have been applied.
                foreach (Entity entity in adding)
                    if (entity.Scene == Scene)
                        entity.Awake(Scene);
            }
            if (ToRemove.Count > 0) {
                List<Entity> removing = new List<Entity>(ToRemove);
                ToRemove.Clear();
                foreach (Entity entity in removing) {
                    if (!current.Remove(entity))
                        continue;
                    entities.Remove(entity);
                    Scene.Tracker.EntityRemoved(entity);
                    entity.Removed(Scene);
                    entity.Scene = null;
                }
            }
            if (unsorted) {
                unsorted = false;
                List<Entity> sorted = entities.OrderByDescending(e => e.actualDepth).ToList();
                entities.Clear();
                entities.AddRange(sorted);
            }
        }

        public void Update() {
            foreach (Entity entity in entities.ToArray())
                if (entity.Active && entity.Scene == Scene)
                    entity.Update();
        }

        public void UpdateOnly(int matchTags) {
            foreach (Entity entity in entities.ToArray())
                if (entity.Active && entity.Scene == Scene && entity.TagCheck(matchTags))
                    entity.Update();
        }

        public void Render() {
            foreach (Entity entity in entities.ToArray())
                if (entity.Visible)
                    entity.Render();
        }

        public void RenderOnly(int matchTags) {
            foreach (Entity entity in entities.ToArray())
                if (entity.Visible && entity.TagCheck(matchTags))
                    entity.Render();
        }

        public void DebugRender(Camera camera) {
            foreach (Entity entity in entities.ToArray())
                entity.DebugRender(camera);
        }

        public T FindFirst<T>() where T : Entity => entities.OfType<T>().FirstOrDefault();
        public List<T> FindAll<T>() where T : Entity => entities.OfType<T>().ToList();

        public IEnumerator<Entity> GetEnumerator() => entities.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
