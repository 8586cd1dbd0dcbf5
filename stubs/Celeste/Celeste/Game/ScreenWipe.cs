// Stand-in for the game's Celeste.ScreenWipe and FadeWipe: an entity added to the scene whose Percent runs 0→1 over Duration, then calls its completion and removes itself (Level.Wipe points at it meanwhile).
using System;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public abstract partial class ScreenWipe : Entity {
        public bool WipeIn, Completed;
        public float Percent, Duration = 0.5f;
        public Action OnComplete;

        public ScreenWipe(Scene scene, bool wipeIn, Action onComplete = null) {
            WipeIn = wipeIn;
            OnComplete = onComplete;
            Tag = Tags.Global | Tags.PauseUpdate | Tags.FrozenUpdate | Tags.TransitionUpdate | Tags.HUD;
            if (scene is Level level)
                level.Wipe = this;
            scene.Add(this);
        }

        public override void Update() {
            base.Update();
            if (Completed)
                return;
            Percent = Math.Min(1f, Percent + Engine.RawDeltaTime / Duration);
            if (Percent >= 1f) {
                Completed = true;
                Cancel();
                OnComplete?.Invoke();
            }
        }

        /// <summary>Removes the wipe without calling its completion.</summary>
        public void Cancel() {
            if (Scene is Level level && level.Wipe == this)
                level.Wipe = null;
            RemoveSelf();
        }
    }

    public partial class FadeWipe : ScreenWipe {
        public FadeWipe(Scene scene, bool wipeIn, Action onComplete = null) : base(scene, wipeIn, onComplete) { }

        public override void Render() => Draw.Rect(-10f, -10f, 1940f, 1100f, Color.Black * (WipeIn ? 1f - Percent : Percent));
    }
}
