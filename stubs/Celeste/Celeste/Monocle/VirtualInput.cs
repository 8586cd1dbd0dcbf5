// Stand-in for Monocle's virtual inputs (Binding, VirtualButton, VirtualIntegerAxis, VirtualJoystick): read from their bindings through MInput; buttons are updated once a frame for buffering, repeat and consumed presses.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Monocle {
    public partial class Binding {
        public List<Keys> Keyboard = new List<Keys>();
        public List<Buttons> Controller = new List<Buttons>();

        public void Add(params Keys[] keys) => Keyboard.AddRange(keys.Except(Keyboard));
        public void Add(params Buttons[] buttons) => Controller.AddRange(buttons.Except(Controller));

        public bool Check(int gamepadIndex, float threshold) =>
            Keyboard.Any(MInput.Keyboard.Check) || Controller.Any(b => MInput.GamePads[gamepadIndex].Check(b, threshold));

        public bool Pressed(int gamepadIndex, float threshold) =>
            Keyboard.Any(MInput.Keyboard.Pressed) || Controller.Any(b => MInput.GamePads[gamepadIndex].Pressed(b, threshold));

        public bool Released(int gamepadIndex, float threshold) =>
            Keyboard.Any(MInput.Keyboard.Released) || Controller.Any(b => MInput.GamePads[gamepadIndex].Released(b));
    }

    // Each button is registered with MInput, which updates it once a frame.
    public partial class VirtualButton {
        public abstract class Node {
            public abstract bool Check { get; }
            public abstract bool Pressed { get; }
        }

        public class KeyboardKey : Node {
            public Keys Key;

            public KeyboardKey(Keys key) {
                Key = key;
            }

            public override bool Check => MInput.Keyboard.Check(Key);
            public override bool Pressed => MInput.Keyboard.Pressed(Key);
        }

        public Binding Binding;
        public int GamepadIndex;
        public float Threshold, BufferTime;
        public List<Node> Nodes = new List<Node>();
        public bool Repeating;
        private float bufferCounter, firstRepeatTime, multiRepeatTime, repeatCounter;
        private bool consumed, canRepeat;

        public VirtualButton(Binding binding, int gamepadIndex, float threshold, float bufferTime) {
            Binding = binding;
            GamepadIndex = gamepadIndex;
            Threshold = threshold;
            BufferTime = bufferTime;
            MInput.Buttons.Add(this);
        }

        public VirtualButton() : this(new Binding(), 0, 0f, 0f) { }

        public void SetRepeat(float firstRepeatTime, float multiRepeatTime) {
            this.firstRepeatTime = firstRepeatTime;
            this.multiRepeatTime = multiRepeatTime;
            canRepeat = firstRepeatTime > 0f;
        }

        private bool RawPressed => Binding.Pressed(GamepadIndex, Threshold) || Nodes.Any(n => n.Pressed);

        public bool Check => !MInput.Disabled && (Binding.Check(GamepadIndex, Threshold) || Nodes.Any(n => n.Check));
        /// <summary>
        /// A repeat tick is not counted as a press here; in Monocle, Repeating also makes Pressed
        /// true.
        /// </summary>
        public bool Pressed => !MInput.Disabled && !consumed && (bufferCounter > 0f || RawPressed);
        public bool Released => !MInput.Disabled && Binding.Released(GamepadIndex, Threshold);

        internal void Update() {
            consumed = false;
            bufferCounter -= Engine.DeltaTime;
            Repeating = false;
            if (RawPressed) {
                bufferCounter = BufferTime;
                repeatCounter = firstRepeatTime;
            } else if (canRepeat && Check) {
                repeatCounter -= Engine.DeltaTime;
                if (repeatCounter <= 0f) {
                    Repeating = true;
                    repeatCounter = multiRepeatTime;
                }
            }
        }

        public void ConsumeBuffer() => bufferCounter = 0f;

        public static implicit operator bool(VirtualButton button) => button.Check;

        public void ConsumePress() {
            bufferCounter = 0f;
            consumed = true;
        }
    }

    // -1, 0 or 1 from a negative and a positive binding.
    public partial class VirtualIntegerAxis {
        public Binding Negative, Positive;
        public int GamepadIndex;
        public float Threshold;

        public VirtualIntegerAxis(Binding negative, Binding positive, int gamepadIndex, float threshold) {
            Negative = negative;
            Positive = positive;
            GamepadIndex = gamepadIndex;
            Threshold = threshold;
        }

        /// <summary>
        /// When both bindings are held, this stub always cancels to 0; Monocle's axis can instead
        /// take the older or the newer direction.
        /// </summary>
        public int Value =>
            MInput.Disabled ? 0 : (Positive.Check(GamepadIndex, Threshold) ? 1 : 0) - (Negative.Check(GamepadIndex, Threshold) ? 1 : 0);

        public static implicit operator int(VirtualIntegerAxis axis) => axis.Value;
    }

    // A direction from four bindings (a unit-length vector when normalized).
    public partial class VirtualJoystick {
        public Binding Up, Down, Left, Right;
        public int GamepadIndex;
        public float Threshold;
        public bool Normalized;

        public VirtualJoystick(Binding up, Binding down, Binding left, Binding right, int gamepadIndex, float threshold, bool normalized = true) {
            Up = up;
            Down = down;
            Left = left;
            Right = right;
            GamepadIndex = gamepadIndex;
            Threshold = threshold;
            Normalized = normalized;
        }

        public Vector2 Value {
            get {
                if (MInput.Disabled)
                    return Vector2.Zero;
                Vector2 v = new Vector2((Right.Check(GamepadIndex, Threshold) ? 1 : 0) - (Left.Check(GamepadIndex, Threshold) ? 1 : 0),
                    (Down.Check(GamepadIndex, Threshold) ? 1 : 0) - (Up.Check(GamepadIndex, Threshold) ? 1 : 0));
                return Normalized ? v.SafeNormalize() : v;
            }
        }

        public static implicit operator Vector2(VirtualJoystick joystick) => joystick.Value;
    }
}
