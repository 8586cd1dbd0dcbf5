/*
 * Editable single-line text with a caret index. Insert, Backspace and the Move methods work at
 * InputCursor, which stays between 0 and Length. Each successful edit or caret move records the
 * scene time. CursorSolid is true for half a second after that, so a renderer can keep the caret
 * steady while typing.
 */
using System.Text;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI
{
    internal sealed class TextBuffer
    {
        private readonly StringBuilder _text = new();
        /// <summary>
        /// Negative infinity keeps CursorSolid false until the first edit.
        /// </summary>
        private float _lastEditAt = float.NegativeInfinity;

        public int InputCursor { get; private set; }
        public int Length => _text.Length;

        public override string ToString() => _text.ToString();
        public string BeforeCaret => _text.ToString(0, InputCursor);

        /// <summary>
        /// With no active scene, time reads as 0.
        /// </summary>
        private static float Now => Engine.Scene?.TimeActive ?? 0f;
        public bool CursorSolid => Now - _lastEditAt < 0.5f;

        private void MarkEdited()
        {
            _lastEditAt = Now;
        }

        public void Clear()
        {
            _text.Clear();
            // Clear does not call MarkEdited, so it doesn't restart the caret's solid window.
            InputCursor = 0;
        }

        public void Set(string value)
        {
            _text.Clear();
            _text.Append(value);
            InputCursor = _text.Length;
            MarkEdited();
        }

        public void CaretToEnd()
        {
            InputCursor = _text.Length;
            MarkEdited();
        }

        public bool Insert(char c, int maxLength = int.MaxValue)
        {
            // At the limit the character is rejected, not truncated. Example: at length 16 with
            // maxLength 16 this returns false and nothing changes.
            if (_text.Length >= maxLength) return false;
            _text.Insert(InputCursor, c);
            InputCursor += 1;
            MarkEdited();
            return true;
        }

        public bool Backspace()
        {
            if (InputCursor == 0) return false;
            // Removes the character left of the caret. Example: "abc" with the caret at 2 becomes
            // "ac" with the caret at 1.
            _text.Remove(InputCursor - 1, 1);
            InputCursor -= 1;
            MarkEdited();
            return true;
        }

        public bool MoveLeft()
        {
            if (InputCursor == 0) return false;
            InputCursor -= 1;
            MarkEdited();
            return true;
        }

        public bool MoveRight()
        {
            if (InputCursor >= _text.Length) return false;
            InputCursor += 1;
            MarkEdited();
            return true;
        }
    }
}
