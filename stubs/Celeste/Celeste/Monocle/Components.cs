// Stand-in for small Monocle components: SineWave, Wiggler, BeforeRenderHook.
using System;
using Microsoft.Xna.Framework;

namespace Monocle {
    public partial class SineWave : Component {
        public float Frequency, Rate = 1f, Counter;

        public SineWave(float frequency = 1f, float offset = 0f) : base(true, false) {
            Frequency = frequency;
            Counter = offset;
        }

        public float Value => (float)Math.Sin(Counter);
        public float ValueOverTwo => (float)Math.Sin(Counter / 2f);

        public override void Update() {
            Counter += MathHelper.TwoPi * Frequency * Rate * Engine.DeltaTime;
        }
    }

    // A shake that dies away over a duration; Value is its current offset (-1..1).
    public partial class Wiggler : Component {
        public float Value;
        private readonly float duration, frequency;
        private readonly Action<float> onChange;
        private float timer;

        public Wiggler(float duration, float frequency, Action<float> onChange = null) : base(false, false) {
            this.duration = duration;
            this.frequency = frequency;
            this.onChange = onChange;
        }

        /// <summary>
        /// removeSelfOnFinish is ignored here, so a finished wiggler stays on its entity. In
        /// Monocle a wiggler created with it set removes itself when it finishes.
        /// </summary>
        public static Wiggler Create(float duration, float frequency, Action<float> onChange = null, bool start = false, bool removeSelfOnFinish = false) {
            Wiggler wiggler = new Wiggler(duration, frequency, onChange);
            if (start)
                wiggler.Start();
            return wiggler;
        }

        public void Start() {
            timer = 0f;
            Active = true;
        }

        public override void Update() {
            timer += Engine.DeltaTime;
            if (timer >= duration) {
                Active = false;
                Value = 0f;
            } else {
                Value = (float)Math.Sin(timer * frequency * MathHelper.TwoPi) * (1f - timer / duration);
            }
            onChange?.Invoke(Value);
        }
    }

    // A callback the scene runs before rendering (e.g. to draw into a render target).
    [Tracked]
    public partial class BeforeRenderHook : Component {
        public Action Callback;

        public BeforeRenderHook(Action callback) : base(false, true) {
            Callback = callback;
        }
    }
}
