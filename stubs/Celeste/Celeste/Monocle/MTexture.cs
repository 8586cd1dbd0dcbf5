// Stand-in for Monocle.MTexture: a region (ClipRect) of a VirtualTexture, drawn through Draw.SpriteBatch.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle {
    public partial class MTexture {
        public VirtualTexture Texture;
        public Rectangle ClipRect;
        public Vector2 DrawOffset;
        public int Width, Height;

        public MTexture() { }

        public MTexture(VirtualTexture texture) : this(texture, 0, 0, texture.Width, texture.Height) { }

        public MTexture(VirtualTexture texture, int x, int y, int width, int height) {
            Texture = texture;
            ClipRect = new Rectangle(x, y, width, height);
            Width = width;
            Height = height;
        }

        /// <summary>
        /// This stub does not clamp the region to the parent's clip rectangle or shift it by the
        /// parent's DrawOffset, unlike Monocle, which does both.
        /// </summary>
        public MTexture(MTexture parent, int x, int y, int width, int height) :
            this(parent.Texture, parent.ClipRect.X + x, parent.ClipRect.Y + y, width, height) { }

        public Vector2 Center => new Vector2(Width / 2f, Height / 2f);

        public MTexture GetSubtexture(int x, int y, int width, int height, MTexture applyTo = null) {
            if (applyTo == null)
                return new MTexture(this, x, y, width, height);
            applyTo.Texture = Texture;
            applyTo.ClipRect = new Rectangle(ClipRect.X + x, ClipRect.Y + y, width, height);
            applyTo.Width = width;
            applyTo.Height = height;
            return applyTo;
        }

        /// <summary>
        /// When there is no texture or no SpriteBatch, this stub draws nothing; Monocle would throw
        /// instead.
        /// </summary>
        private void DrawCore(Vector2 position, Vector2 origin, Color color, Vector2 scale, float rotation, SpriteEffects flip) {
            Texture2D texture = Texture?.Texture;
            if (texture != null && Monocle.Draw.SpriteBatch != null)
                Monocle.Draw.SpriteBatch.Draw(texture, position, ClipRect, color, rotation, origin - DrawOffset, scale, flip, 0f);
        }

        public void Draw(Vector2 position) => DrawCore(position, Vector2.Zero, Color.White, Vector2.One, 0f, SpriteEffects.None);
        public void Draw(Vector2 position, Vector2 origin, Color color) => DrawCore(position, origin, color, Vector2.One, 0f, SpriteEffects.None);
        public void Draw(Vector2 position, Vector2 origin, Color color, float scale) => DrawCore(position, origin, color, new Vector2(scale), 0f, SpriteEffects.None);
        public void Draw(Vector2 position, Vector2 origin, Color color, Vector2 scale) => DrawCore(position, origin, color, scale, 0f, SpriteEffects.None);
        public void Draw(Vector2 position, Vector2 origin, Color color, Vector2 scale, float rotation, SpriteEffects flip) => DrawCore(position, origin, color, scale, rotation, flip);

        public void DrawCentered(Vector2 position, Color color) => DrawCore(position, Center, color, Vector2.One, 0f, SpriteEffects.None);
        public void DrawCentered(Vector2 position, Color color, float scale) => DrawCore(position, Center, color, new Vector2(scale), 0f, SpriteEffects.None);
        public void DrawCentered(Vector2 position, Color color, float scale, float rotation) => DrawCore(position, Center, color, new Vector2(scale), rotation, SpriteEffects.None);
        public void DrawCentered(Vector2 position, Color color, Vector2 scale, float rotation) => DrawCore(position, Center, color, scale, rotation, SpriteEffects.None);

        public void DrawJustified(Vector2 position, Vector2 justify, Color color, float scale) => DrawCore(position, new Vector2(Width, Height) * justify, color, new Vector2(scale), 0f, SpriteEffects.None);
        public void DrawJustified(Vector2 position, Vector2 justify, Color color, float scale, float rotation, SpriteEffects flip) => DrawCore(position, new Vector2(Width, Height) * justify, color, new Vector2(scale), rotation, flip);
    }
}
