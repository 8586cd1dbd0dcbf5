/*
 * Lets the player type a custom map code on the keyboard, then confirm it or cancel back to the
 * lobby creation screen. A TextInputField callback pushes each typed character into a queue.
 * Update drains that queue into an edit buffer, but only while the screen is visible and selected.
 * The buffer starts from the lobby's PendingMapCode and is written back only on confirm, which
 * also starts a map code check when something follows the "CR-" prefix. Enter registers the
 * callback, and both Leave and Removed unregister it.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Celeste.Mod.CelesteRanked.Lobby;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI
{
    /// Custom map code entry using keyboard text input, with a Done option below the field.
    public class OuiLobbyMapCodeEntry : Oui
    {
        /// <summary>
        /// Holds the code being edited. Enter seeds it from PendingMapCode.
        /// </summary>
        private readonly StringBuilder _buffer = new StringBuilder();
        /// <summary>
        /// The callback only enqueues characters, and Update applies them, so every edit to the
        /// buffer happens in Update.
        /// </summary>
        private readonly ConcurrentQueue<char> _typed = new ConcurrentQueue<char>();

        private float _alpha;
        /// <summary>
        /// This is true when the Done option is focused instead of the text field.
        /// </summary>
        private bool _doneFocused;

        public override System.Collections.IEnumerator Enter(Oui from)
        {
            _buffer.Clear();
            _buffer.Append(CelesteRankedModule.Lobby.PendingMapCode);
            char discarded;
            // Discards characters left over from an earlier visit so they are not applied to the
            // new buffer.
            while (_typed.TryDequeue(out discarded)) { }
            _doneFocused = false;
            Visible = true;

            TextInputField.Begin(OnCharTyped);
            // Fades in over 0.2 seconds.
            for (float t = 0f; t < 0.2f; t += Engine.DeltaTime)
            {
                _alpha = t / 0.2f;
                yield return null;
            }
            _alpha = 1f;
        }

        public override System.Collections.IEnumerator Leave(Oui next)
        {
            TextInputField.End(OnCharTyped);
            // Fades out at 4 units per second, so it takes about 0.25 seconds.
            for (float t = 1f; t > 0f; t -= Engine.DeltaTime * 4f)
            {
                _alpha = t;
                yield return null;
            }
            _alpha = 0f;
            Visible = false;
        }

        public override void Removed(Scene scene)
        {
            // Unregistering here as well covers removal without a Leave, so the callback does not
            // stay registered after the screen is gone.
            TextInputField.End(OnCharTyped);
            base.Removed(scene);
        }

        private void OnCharTyped(char c)
        {
            _typed.Enqueue(c);
        }

        public override void Update()
        {
            base.Update();
            if (!Visible || !Selected)
                return;

            char c;
            while (_typed.TryDequeue(out c))
            {
                // Character 8 is backspace. It never shortens the buffer below the three
                // characters of "CR-".
                if (c == (char)8)
                {
                    if (_buffer.Length > "CR-".Length)
                        _buffer.Remove(_buffer.Length - 1, 1);
                }
                else if (!char.IsControl(c))
                {
                    // Input is capped at 11 characters, for example "CR-" plus eight more. Typed
                    // letters are stored in uppercase.
                    if (_buffer.Length < 11)
                        _buffer.Append(char.ToUpperInvariant(c));
                }
            }

            // Moving focus returns early, so a single frame cannot both move focus and confirm.
            if (RawMenuInput.MenuDownWhileTyping() && !_doneFocused)
            {
                _doneFocused = true;
                Audio.Play(SFX.ui_main_rollover_down);
                return;
            }
            if (RawMenuInput.MenuUpWhileTyping() && _doneFocused)
            {
                _doneFocused = false;
                Audio.Play(SFX.ui_main_rollover_up);
                return;
            }

            // Confirm works whichever element is focused.
            if (RawMenuInput.MenuConfirmWhileTyping())
            {
                Audio.Play(SFX.ui_main_button_select);
                CelesteRankedModule.Lobby.PendingMapCode = _buffer.ToString();
                // Only kick a check when something was typed past the prefix.
                if (_buffer.Length > "CR-".Length)
                    MapCodeCheck.Start(_buffer.ToString());
                Overworld.Goto<OuiLobbyCreate>();
                return;
            }
            // Cancel leaves without saving the buffer, so PendingMapCode keeps its earlier value.
            if (RawMenuInput.MenuCancelWhileTyping())
            {
                Audio.Play(SFX.ui_main_button_back);
                Overworld.Goto<OuiLobbyCreate>();
            }
        }

        private Color HighlightColor
        {
            // The highlight switches between the two menu highlight colours at 0.1-second
            // intervals, unless flashes are disabled.
            get { return Settings.Instance.DisableFlashes || !Scene.BetweenInterval(0.1f) ? TextMenu.HighlightColorA : TextMenu.HighlightColorB; }
        }

        public override void Render()
        {
            if (!Visible) return;
            float a = MathHelper.Clamp(_alpha, 0f, 1f);
            Draw.Rect(0, 0, 1920, 1080, Color.Black * 0.8f * a);

            ActiveFont.DrawOutline(
                Dialog.Clean("RANKED_LOBBY_MAP_CODE_PROMPT"),
                new Vector2(1920f / 2f, 420f),
                new Vector2(0.5f, 0.5f),
                Vector2.One * 0.6f,
                Color.White * a, 2f, Color.Black * a
            );
            // The trailing underscore acts as a cursor. The field is highlighted while it has
            // focus, and Done is highlighted otherwise.
            ActiveFont.DrawOutline(
                _buffer + "_",
                new Vector2(1920f / 2f, 500f),
                new Vector2(0.5f, 0.5f),
                Vector2.One * 0.7f,
                (_doneFocused ? Color.White : HighlightColor) * a, 2f, Color.Black * a
            );
            ActiveFont.DrawOutline(
                Dialog.Clean("RANKED_DONE"),
                new Vector2(1920f / 2f, 590f),
                new Vector2(0.5f, 0.5f),
                Vector2.One * 0.5f,
                (_doneFocused ? HighlightColor : Color.White) * a, 2f, Color.Black * a
            );
        }
    }
}
