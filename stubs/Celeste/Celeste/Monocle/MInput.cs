// Stand-in for Monocle.MInput: keyboard, mouse and gamepad states read once a frame (through its On hook), then the virtual inputs are updated.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Monocle {
    public static partial class MInput {
        public static bool Disabled;
        public static KeyboardData Keyboard = new KeyboardData();
        public static MouseData Mouse = new MouseData();
        public static GamePadData[] GamePads = { new GamePadData(0), new GamePadData(1), new GamePadData(2), new GamePadData(3) };
        internal static List<VirtualButton> Buttons = new List<VirtualButton>();

        public static void Update() =>
            On.HookChain.Invoke(On.Monocle.MInput._Update, (On.Monocle.MInput.orig_Update)orig_Update);

        public static void orig_Update() {
            Keyboard.Update();
            Mouse.Update();
            foreach (GamePadData gamePad in GamePads)
                gamePad.Update();
            foreach (VirtualButton button in Buttons.ToArray())
                button.Update();
        }

        public partial class KeyboardData {
            public KeyboardState PreviousState, CurrentState;

            internal void Update() {
                PreviousState = CurrentState;
                CurrentState = Microsoft.Xna.Framework.Input.Keyboard.GetState();
            }

            public bool Check(Keys key) => !Disabled && CurrentState.IsKeyDown(key);
            public bool Pressed(Keys key) => !Disabled && CurrentState.IsKeyDown(key) && !PreviousState.IsKeyDown(key);
            public bool Released(Keys key) => !Disabled && !CurrentState.IsKeyDown(key) && PreviousState.IsKeyDown(key);
        }

        public partial class MouseData {
            public MouseState PreviousState, CurrentState;

            internal void Update() {
                PreviousState = CurrentState;
                CurrentState = Microsoft.Xna.Framework.Input.Mouse.GetState();
            }

            // In UI (1920×1080) coordinates.
            public Vector2 Position => Vector2.Transform(new Vector2(CurrentState.X, CurrentState.Y), Matrix.Invert(Engine.ScreenMatrix));
            public bool WasMoved => CurrentState.X != PreviousState.X || CurrentState.Y != PreviousState.Y;
            public int WheelDelta => CurrentState.ScrollWheelValue - PreviousState.ScrollWheelValue;
            public bool CheckLeftButton => CurrentState.LeftButton == ButtonState.Pressed;
            public bool PressedLeftButton => CurrentState.LeftButton == ButtonState.Pressed && PreviousState.LeftButton == ButtonState.Released;
        }

        public partial class GamePadData {
            public PlayerIndex PlayerIndex;
            public GamePadState PreviousState, CurrentState;
            public bool Attached;

            internal GamePadData(int playerIndex) {
                PlayerIndex = (PlayerIndex)playerIndex;
            }

            internal void Update() {
                PreviousState = CurrentState;
                CurrentState = GamePad.GetState(PlayerIndex);
                Attached = CurrentState.IsConnected;
            }

            public bool Check(Buttons button) => !Disabled && CurrentState.IsButtonDown(button);
            /// <summary>
            /// The threshold is ignored in this stub, so triggers and stick directions count only
            /// as digital buttons; in Monocle the threshold decides when they count as held.
            /// </summary>
            public bool Check(Buttons button, float threshold) => Check(button);
            public bool Pressed(Buttons button) => !Disabled && CurrentState.IsButtonDown(button) && PreviousState.IsButtonUp(button);
            public bool Pressed(Buttons button, float threshold) => Pressed(button);
            public bool Released(Buttons button) => !Disabled && CurrentState.IsButtonUp(button) && PreviousState.IsButtonDown(button);
        }
    }
}
