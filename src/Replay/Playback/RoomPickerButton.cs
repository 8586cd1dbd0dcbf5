/*
 * Draws one menu row as text columns: LeftWidth reports the width the row needs so the menu can
 * size itself, and Render anchors each column at the row start, the menu's horizontal centre, and
 * its right edge (Container.Width). Whether a middle string exists picks the two- or three-column
 * layout.
 */
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.CelesteRanked.UI;

namespace Celeste.Mod.CelesteRanked.Replay.Playback;

/// Custom TextMenu button that paints two or three strings in columns - one left-aligned,
/// an optional one centred, and one right-aligned across the menu width. Behaves like a
/// normal button otherwise.
internal sealed class RoomPickerButton : TextMenu.Button
{
    private const float Scale = 0.7f;
    private const float ColumnGap = 60f;

    private readonly string _left, _middle, _right;
    private readonly Color? _leftColor, _rightColor;

    public RoomPickerButton(string left, string right)
        : base(left) { _left = left; _right = right; }

    /// <summary>
    /// Chains to the two-column constructor; only this path sets the middle text and the outer
    /// colours.
    /// </summary>
    public RoomPickerButton(string left, string middle, string right, Color leftColor, Color rightColor)
        : this(left, right) { _middle = middle; _leftColor = leftColor; _rightColor = rightColor; }

    public override float LeftWidth()
    {
        float leftWidth = ActiveFont.Measure(_left).X, rightWidth = ActiveFont.Measure(_right).X;
        // Three-column mode doubles the wider outer string so the centred middle has equal room on
        // both sides. Example: left 100, right 60, no middle gives 160*0.7+60 = 172; with a
        // 40-wide middle, (200+40)*0.7+120 = 288.
        return _middle == null ? (leftWidth + rightWidth) * Scale + ColumnGap : (2 * System.Math.Max(leftWidth, rightWidth) + ActiveFont.Measure(_middle).X) * Scale + 2 * ColumnGap;
    }

    public override float Height() => ActiveFont.LineHeight * Scale;

    public override void Render(Vector2 position, bool highlighted)
    {
        float alpha = Container.Alpha;
        // Disabled takes precedence over highlight, and every colour fades with the container's
        // alpha.
        Color colorA = (Disabled ? Color.DarkSlateGray : (highlighted ? Container.HighlightColor : Color.White)) * alpha;
        // Cubing alpha makes the outline fade out faster than the text during menu transitions.
        Color strokeColor = Color.Black * (alpha * alpha * alpha);

        if (_middle == null)
        {
            // Two-column: left = chapter name, right = end-room time.
            ActiveFont.DrawOutline(_left,  position, new Vector2(0f, 0.5f), Vector2.One * Scale, colorA, 2f, strokeColor);
            ActiveFont.DrawOutline(_right, position + new Vector2(Container.Width, 0f), new Vector2(1f, 0.5f),
                                   Vector2.One * Scale, colorA * 0.8f, 2f, strokeColor);
        }
        else
        {
            // Three-column: left = chapter, middle = split time, right = end-room time.
            ActiveFont.DrawOutline(_left, position, new Vector2(0f, 0.5f), Vector2.One * Scale, (_leftColor ?? Color.White) * alpha, 2f, strokeColor);
            ActiveFont.DrawOutline(_middle, position + new Vector2(Container.Width / 2f, 0f), new Vector2(0.5f, 0.5f),
                                   Vector2.One * Scale, colorA, 2f, strokeColor);
            ActiveFont.DrawOutline(_right, position + new Vector2(Container.Width, 0f), new Vector2(1f, 0.5f),
                                   Vector2.One * Scale, (_rightColor ?? Color.White) * alpha, 2f, strokeColor);
        }
    }
}
