// Stand-in for Monocle.Scene: entity list, tracker and renderers, with the Begin/Update/Render/End calls of the loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Monocle {
    public partial class Scene : IEnumerable<Entity> {
        public bool Paused;
        public float TimeActive, RawTimeActive;
        public EntityList Entities;
        public RendererList RendererList;
        public Tracker Tracker;
        public event Action OnEndOfFrame;

        public Scene() {
            Tracker = new Tracker();
            Entities = new EntityList(this);
            RendererList = new RendererList(this);
        }

        public virtual void Begin() {
            foreach (Entity entity in Entities)
                entity.SceneBegin(this);
        }

        public virtual void End() {
            foreach (Entity entity in Entities)
                entity.SceneEnd(this);
        }

        public virtual void BeforeUpdate() {
            if (!Paused)
                TimeActive += Engine.DeltaTime;
            RawTimeActive += Engine.RawDeltaTime;
            Entities.UpdateLists();
            RendererList.UpdateLists();
        }

        public virtual void Update() {
            if (!Paused) {
                Entities.Update();
                RendererList.Update();
            }
        }

        public virtual void AfterUpdate() {
            // This stub clears the event before it runs, so a handler added during the call waits
            // for the next frame; Monocle runs the handlers first and clears the event afterwards.
            Action action = OnEndOfFrame;
            OnEndOfFrame = null;
            action?.Invoke();
        }

        public virtual void BeforeRender() {
            foreach (Component hook in Tracker.GetComponents<BeforeRenderHook>().ToArray())
                if (hook.Visible)
                    ((BeforeRenderHook)hook).Callback();
            RendererList.BeforeRender();
        }

        public virtual void Render() => RendererList.Render();
        public virtual void AfterRender() => RendererList.AfterRender();

        public bool BetweenInterval(float interval) => TimeActive % (interval * 2f) > interval;

        public void Add(Entity entity) => Entities.Add(entity);
        public void Remove(Entity entity) => Entities.Remove(entity);
        public void Add(Renderer renderer) => RendererList.Add(renderer);
        public void Remove(Renderer renderer) => RendererList.Remove(renderer);

        public IEnumerator<Entity> GetEnumerator() => Entities.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // Stand-in for Monocle.Renderer: something a scene renders in order (a renderer draws entities, e.g. scene.Entities.RenderOnly(tag)).
    public abstract partial class Renderer {
        public bool Visible = true;
        public virtual void Update(Scene scene) { }
        public virtual void BeforeRender(Scene scene) { }
        public virtual void Render(Scene scene) { }
        public virtual void AfterRender(Scene scene) { }
    }

    // Stand-in for Monocle.RendererList: the renderers of a scene (adds/removes applied at the next UpdateLists).
    public partial class RendererList {
        private readonly List<Renderer> Renderers = new List<Renderer>();
        private readonly List<Renderer> adding = new List<Renderer>(), removing = new List<Renderer>();
        private readonly Scene scene;

        internal RendererList(Scene scene) {
            this.scene = scene;
        }

        public void Add(Renderer renderer) => adding.Add(renderer);
        public void Remove(Renderer renderer) => removing.Add(renderer);

        public void UpdateLists() {
            Renderers.AddRange(adding);
            adding.Clear();
            foreach (Renderer renderer in removing)
                Renderers.Remove(renderer);
            removing.Clear();
        }

        internal void Update() { foreach (Renderer r in Renderers) r.Update(scene); }
        internal void BeforeRender() { foreach (Renderer r in Renderers) r.BeforeRender(scene); }
        internal void Render() { foreach (Renderer r in Renderers) if (r.Visible) r.Render(scene); }
        internal void AfterRender() { foreach (Renderer r in Renderers) r.AfterRender(scene); }
    }
}
