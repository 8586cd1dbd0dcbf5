using Celeste;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteRanked.UI;

public class CenteredSubHeader : TextMenu.SubHeader {
    public CenteredSubHeader(string title, bool topPadding = true) : base(title, topPadding) {
    }

    public override void Render(Vector2 position, bool highlighted) {
        if (Title.Length == 0)
            return;

        float alpha = Container.Alpha;
        // cubing fades the outline faster than the text, e.g. alpha 0.5 gives a 0.125 stroke.
        Color strokeColor = Color.Black * (alpha * alpha * alpha);
        float topPadding = TopPadding ? 32f : 0f;

        // TopPadding gives a little gap above so the header doesn't sit on top of whatever
        // item comes before it
        Vector2 center = position + new Vector2(Container.Width * 0.5f, topPadding);
        // the (0.5, 0.5) justify centers the title on that point.
        ActiveFont.DrawOutline(Title, center, new Vector2(0.5f, 0.5f), Vector2.One * 0.6f, Color.Gray * alpha, 2f, strokeColor);
    }
}
