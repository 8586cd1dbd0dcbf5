/*
 * Attaches a character handler to TextInput.OnInput and can block game input while a text field is
 * active. Reassert sets the block again if MInput.Disabled was cleared elsewhere while blocking is
 * on.
 */
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI
{
    internal static class TextInputField
    {
        private static bool _blocking;

        public static void Begin(Action<char> handler, bool blockGameInput = true)
        {
            // Removing the handler first stops a second Begin call from subscribing it twice.
            TextInput.OnInput -= handler;
            TextInput.OnInput += handler;
            if (blockGameInput)
                BlockGameInput(true);
        }

        public static void End(Action<char> handler, bool restoreGameInput = true)
        {
            TextInput.OnInput -= handler;
            if (restoreGameInput)
                BlockGameInput(false);
        }

        public static void BlockGameInput(bool blocked)
        {
            _blocking = blocked;
            MInput.Disabled = blocked;
        }

        public static void Reassert()
        {
            if (_blocking)
                MInput.Disabled = true;
        }
    }
}
