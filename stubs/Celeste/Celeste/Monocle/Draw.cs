// Stand-in for Monocle.Draw: the shared SpriteBatch and a white pixel for rectangles and circles (real MonoGame drawing when a device exists).
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle {
    public static partial class Draw {
        public static SpriteBatch SpriteBatch;
        public static MTexture Pixel;

        internal static void Initialize(GraphicsDevice device) {
            SpriteBatch = new SpriteBatch(device);
            Texture2D white = new Texture2D(device, 1, 1);
            white.SetData(new[] { Color.White });
            Pixel = new MTexture(new VirtualTexture("pixel", 1, 1) { Texture = white });
        }

        /// <summary>
        /// With no SpriteBatch, because Initialize never ran, this draws nothing; Monocle's Draw
        /// would throw instead.
        /// </summary>
        public static void Rect(float x, float y, float width, float height, Color color) =>
            SpriteBatch?.Draw(Pixel.Texture.Texture, new Rectangle((int)x, (int)y, (int)width, (int)height), color);

        public static void Rect(Vector2 position, float width, float height, Color color) => Rect(position.X, position.Y, width, height, color);

        public static void Rect(Rectangle rect, Color color) => Rect(rect.X, rect.Y, rect.Width, rect.Height, color);

        public static void HollowRect(float x, float y, float width, float height, Color color) {
            Rect(x, y, width, 1f, color);
            Rect(x, y + height - 1f, width, 1f, color);
            Rect(x, y + 1f, 1f, height - 2f, color);
            Rect(x + width - 1f, y + 1f, 1f, height - 2f, color);
        }

        public static void HollowRect(Rectangle rect, Color color) => HollowRect(rect.X, rect.Y, rect.Width, rect.Height, color);

        /// <summary>
        /// Line and LineAngle are private in this stub, while Monocle's Draw exposes them publicly.
        /// </summary>
        private static void LineAngle(Vector2 start, float angle, float length, Color color, float thickness = 1f) =>
            SpriteBatch?.Draw(Pixel.Texture.Texture, start, null, color, angle, Vector2.Zero, new Vector2(length, thickness), SpriteEffects.None, 0f);

        private static void Line(Vector2 start, Vector2 end, Color color, float thickness = 1f) =>
            LineAngle(start, (float)Math.Atan2(end.Y - start.Y, end.X - start.X), Vector2.Distance(start, end), color, thickness);

        public static void Circle(Vector2 position, float radius, Color color, int resolution) => Circle(position, radius, color, 1f, resolution);

        public static void Circle(Vector2 position, float radius, Color color, float thickness, int resolution) {
            Vector2 last = position + new Vector2(radius, 0f);
            for (int i = 1; i <= resolution; i++) {
                float angle = i * MathHelper.TwoPi / resolution;
                Vector2 next = position + new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * radius;
                Line(last, next, color, thickness);
                last = next;
            }
        }
    }
}
