// Stand-in for the game's Celeste.Input: the virtual buttons/axes built on Settings' bindings (read through MInput) and the button-glyph lookups.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste {
    public static partial class Input {
        public enum PrefixMode { Latest, Attached }

        public static int Gamepad = 0;
        private static Settings S => Settings.Instance;

        public static VirtualIntegerAxis MoveX = new VirtualIntegerAxis(S.Left, S.Right, Gamepad, 0.3f),
            MoveY = new VirtualIntegerAxis(S.Up, S.Down, Gamepad, 0.7f);
        public static VirtualJoystick Aim = new VirtualJoystick(S.Up, S.Down, S.Left, S.Right, Gamepad, 0.25f),
            Feather = new VirtualJoystick(S.Up, S.Down, S.Left, S.Right, Gamepad, 0.25f, false);
        public static VirtualButton Jump = new VirtualButton(S.Jump, Gamepad, 0.08f, 0.2f),
            Dash = new VirtualButton(S.Dash, Gamepad, 0.08f, 0.2f),
            Grab = new VirtualButton(S.Grab, Gamepad, 0f, 0f),
            CrouchDash = new VirtualButton(S.DemoDash, Gamepad, 0.08f, 0.2f),
            Talk = new VirtualButton(S.Talk, Gamepad, 0.08f, 0.1f),
            Pause = new VirtualButton(S.Pause, Gamepad, 0f, 0f),
            ESC = Button(Keys.Escape),
            QuickRestart = new VirtualButton(S.QuickRestart, Gamepad, 0f, 0f),
            MenuLeft = Menu(S.Left), MenuRight = Menu(S.Right), MenuUp = Menu(S.Up), MenuDown = Menu(S.Down),
            MenuConfirm = new VirtualButton(S.Confirm, Gamepad, 0f, 0f),
            MenuCancel = new VirtualButton(S.Cancel, Gamepad, 0f, 0f),
            MenuJournal = new VirtualButton(S.Journal, Gamepad, 0f, 0f);

        private static VirtualButton Button(Keys key) {
            Binding binding = new Binding();
            binding.Add(key);
            return new VirtualButton(binding, Gamepad, 0f, 0f);
        }

        private static VirtualButton Menu(Binding binding) {
            VirtualButton button = new VirtualButton(binding, Gamepad, 0.4f, 0f);
            button.SetRepeat(0.4f, 0.1f);
            return button;
        }

        /// <summary>
        /// Empty here, so nothing ever vibrates; the real Input.Rumble drives the gamepad's rumble
        /// motors with the given strength and length.
        /// </summary>
        public static void Rumble(RumbleStrength strength, RumbleLength length) { }

        /// <summary>Whether button prompts show a controller (never here: keyboard).</summary>
        public static bool GuiInputController(PrefixMode mode = PrefixMode.Latest) => false;

        public static MTexture GuiKey(Keys key, string fallback = null) {
            string id = "controls/keyboard/" + key.ToString().ToLowerInvariant();
            return GFX.Gui.Has(id) || fallback == null ? GFX.Gui[id] : GFX.Gui[fallback];
        }

        public static MTexture GuiButton(VirtualButton button, PrefixMode mode = PrefixMode.Latest, string fallback = null) =>
            button.Binding.Keyboard.Count > 0 ? GuiKey(button.Binding.Keyboard[0], fallback) : fallback == null ? null : GFX.Gui[fallback];

        public static MTexture GuiDirection(Vector2 direction) =>
            GFX.Gui["controls/directions/" + System.Math.Sign(direction.X) + "x" + System.Math.Sign(direction.Y)];
    }
}
