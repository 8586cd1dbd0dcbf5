/*
 * Reads menu buttons even while game input is disabled, by clearing MInput.Disabled around each
 * read and then restoring it. The WhileTyping variants count only a fixed keyboard key plus the
 * button's gamepad bindings. The button's own keyboard bindings are left out. The repeat helpers
 * keep a countdown per button: the first press returns true and arms a 0.4 s delay, each further
 * 0.1 s of holding returns true again, and releasing clears the entry.
 */
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI
{
    public static class RawMenuInput
    {
        /// <summary>
        /// The two repeat helpers keep separate timer maps, so using both on one button never
        /// shares a countdown.
        /// </summary>
        private static readonly Dictionary<VirtualButton, float> _rawRepeatIn = [];
        private static readonly Dictionary<VirtualButton, float> _repeatIn = [];
        private const float RepeatDelay = 0.4f;
        private const float RepeatInterval = 0.1f;

        public static bool Pressed(VirtualButton button)
        {
            bool oldDisabled = MInput.Disabled;
            MInput.Disabled = false;
            bool result = button.Pressed;
            MInput.Disabled = oldDisabled;
            return result;
        }

        public static bool Check(VirtualButton button)
        {
            bool oldDisabled = MInput.Disabled;
            MInput.Disabled = false;
            bool result = button.Check;
            MInput.Disabled = oldDisabled;
            return result;
        }

        public static bool PressedWhileTyping(VirtualButton button, Keys hardcodedKey)
        {
            bool oldDisabled = MInput.Disabled;
            MInput.Disabled = false;

            bool keyPressed = MInput.Keyboard.Pressed(hardcodedKey);
            bool buttonPressed = false;

            // Only gamepad bindings are checked here, against the button's own pad index and
            // threshold; the keyboard side is the single hardcoded key.
            for (int i = 0; i < button.Binding.Controller.Count; i++)
            {
                if (MInput.GamePads[button.GamepadIndex]
                           .Pressed(button.Binding.Controller[i], button.Threshold))
                {
                    buttonPressed = true;
                    break;
                }
            }

            MInput.Disabled = oldDisabled;
            return keyPressed || buttonPressed;
        }

        public static bool PressedOrRepeating(VirtualButton button)
        {
            if (Pressed(button))
            {
                _rawRepeatIn[button] = RepeatDelay;
                return true;
            }

            if (!Check(button))
            {
                _rawRepeatIn.Remove(button);
                return false;
            }

            // A button held without a press seen by this method (for example, held before the
            // first call) gets no repeat until it is released and pressed again.
            if (!_rawRepeatIn.TryGetValue(button, out float delay))
                return false;

            // Unscaled time. Example: armed at 0.4 s, at about 0.0167 s per frame it reaches zero
            // after 24 held frames, then fires and re-arms at 0.1 s, about every 6 frames.
            delay -= Engine.RawDeltaTime;

            if (delay > 0f)
            {
                _rawRepeatIn[button] = delay;
                return false;
            }

            _rawRepeatIn[button] = RepeatInterval;
            return true;
        }

        public static bool PressedOrRepeatingWhileTyping(VirtualButton button, Keys hardcodedKey)
        {
            if (PressedWhileTyping(button, hardcodedKey))
            {
                _repeatIn[button] = RepeatDelay;
                return true;
            }

            // Counts as held while either the button (through any of its bindings) or the
            // hardcoded key is still down.
            if (!Check(button) &&
                !CheckKeyWhileTyping(hardcodedKey))
            {
                _repeatIn.Remove(button);
                return false;
            }

            if (!_repeatIn.TryGetValue(button, out float delay))
                return false;

            // This helper uses scaled DeltaTime, unlike PressedOrRepeating, so its repeat follows
            // the game's time scale.
            delay -= Engine.DeltaTime;

            if (delay > 0f)
            {
                _repeatIn[button] = delay;
                return false;
            }

            _repeatIn[button] = RepeatInterval;
            return true;
        }

        private static bool CheckKeyWhileTyping(Keys key)
        {
            bool oldDisabled = MInput.Disabled;
            MInput.Disabled = false;

            bool result = MInput.Keyboard.Check(key);

            MInput.Disabled = oldDisabled;
            return result;
        }

        public static bool MenuUpHeldWhileTyping()
            => PressedOrRepeatingWhileTyping(Input.MenuUp, Keys.Up);

        public static bool MenuDownHeldWhileTyping()
            => PressedOrRepeatingWhileTyping(Input.MenuDown, Keys.Down);


        public static bool MenuUpWhileTyping()
            => PressedWhileTyping(Input.MenuUp, Keys.Up);

        public static bool MenuDownWhileTyping()
            => PressedWhileTyping(Input.MenuDown, Keys.Down);

        public static bool MenuLeftWhileTyping()
            => PressedWhileTyping(Input.MenuLeft, Keys.Left);

        public static bool MenuRightWhileTyping()
            => PressedWhileTyping(Input.MenuRight, Keys.Right);

        public static bool MenuCancelWhileTyping()
            => PressedWhileTyping(Input.MenuCancel, Keys.Escape);

        public static bool MenuConfirmWhileTyping()
            => PressedWhileTyping(Input.MenuConfirm, Keys.Enter);

        public static bool PressedAndConsume(VirtualButton button)
        {
            bool oldDisabled = MInput.Disabled;
            MInput.Disabled = false;

            bool result = button.Pressed;
            // Consuming the press keeps later reads this frame from seeing the same press.
            if (result) button.ConsumePress();
            
            MInput.Disabled = oldDisabled;
            return result;
        }
    }
}
