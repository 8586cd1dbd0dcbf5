// Stand-in for Monocle.PixelFont (the credits font): no glyphs; drawn text is recorded with ActiveFont's.
using Microsoft.Xna.Framework;

namespace Monocle {
    public partial class PixelFont {
        public void DrawOutline(float baseSize, string text, Vector2 position, Vector2 justify, Vector2 scale, Color color, float stroke, Color strokeColor) =>
            global::Celeste.ActiveFont.Record(text);
    }
}
