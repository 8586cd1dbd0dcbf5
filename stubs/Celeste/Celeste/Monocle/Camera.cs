// Stand-in for Monocle.Camera: a 2D view (position and size) and its matrix.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle {
    public partial class Camera {
        public Viewport Viewport;
        public Vector2 Position;

        public Camera(int width, int height) {
            Viewport = new Viewport(0, 0, width, height);
        }

        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        public float Left { get => Position.X; set => Position.X = value; }
        public float Right { get => Position.X + Viewport.Width; set => Position.X = value - Viewport.Width; }
        public float Top { get => Position.Y; set => Position.Y = value; }
        public float Bottom { get => Position.Y + Viewport.Height; set => Position.Y = value - Viewport.Height; }

        /// <summary>
        /// Only a translation by the unfloored position; Monocle's camera matrix also floors the
        /// position and applies rotation, zoom and origin.
        /// </summary>
        public Matrix Matrix => Matrix.CreateTranslation(-Position.X, -Position.Y, 0f);
    }
}
