// Stand-in for the game's Celeste.ActiveFont: no glyphs are drawn; each drawn string is recorded (Drawn holds this frame's) and sizes come from a fixed-width measure.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public static partial class ActiveFont {
        public const float BaseSize = 64f;
        public static float LineHeight => BaseSize;

        private static readonly List<string> drawn = new List<string>();
        private static ulong drawnFrame;

        /// <summary>The strings drawn during the current frame, in draw order.</summary>
        public static List<string> Drawn {
            get {
                if (Engine.Instance != null && drawnFrame != Engine.FrameCounter) {
                    drawn.Clear();
                    drawnFrame = Engine.FrameCounter;
                }
                return drawn;
            }
        }

        public static void Record(string text) {
            if (!string.IsNullOrEmpty(text))
                Drawn.Add(text);
        }

        public static Vector2 Measure(string text) {
            if (string.IsNullOrEmpty(text))
                return Vector2.Zero;
            string[] lines = text.Split('\n');
            return new Vector2(lines.Max(l => l.Length) * BaseSize * 0.5f, lines.Length * LineHeight);
        }

        public static void Draw(string text, Vector2 position, Color color) => Record(text);
        public static void Draw(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color) => Record(text);
        public static void DrawOutline(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color, float stroke, Color strokeColor) => Record(text);
    }
}
