/*
 * Draws a row of GUI sprites side by side in the credits, each with an outlined name label
 * centered above it. Render measures the whole row, offsets its start by the alignment, then steps
 * left to right. Height is the label band plus the tallest sprite.
 */
using System.Linq;
using Celeste.Mod.CelesteRanked.Match;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

internal class CreditImageThatHasLikeTextOnTop(params (string name, string sprite)[] items) : Credits.CreditNode
{
    private const float Gap = 96f;
    private const float NameScale = 1.15f;
    private const float NameGap = 12f;

    public static float NameH => Credits.LineHeight * NameScale + NameGap;

    public override void Render(Vector2 position, float alignment = 0.5f, float scale = 1f)
    {
        // Width is unscaled and is scaled on the next line. For example, two 200-px sprites give
        // 200 + 200 + 96 = 496, so with alignment 0.5 and scale 1 the row starts 248 left of
        // position.X.
        var width = items.Sum(i => GFX.Gui[i.sprite].Width) + Gap * (items.Length - 1);
        var x = position.X - alignment * width * scale;

        foreach (var (name, sprite) in items)
        {
            var tex = GFX.Gui[sprite];
            var cx = x + tex.Width * scale / 2f;
            Credits.Font.DrawOutline(Credits.FontSize, name, Calc.Floor(new Vector2(cx, position.Y)),
                new Vector2(0.5f, 0f), Vector2.One * NameScale * scale, Color.White, 2f, Credits.BorderColor);
            // The sprite's top sits NameH below the label's top, so labels never overlap the
            // images.
            tex.DrawJustified(new Vector2(cx, position.Y + NameH * scale), new Vector2(0.5f, 0f), Color.White, scale);
            x += (tex.Width + Gap) * scale;
        }
    }

    public override float Height(float scale = 1f) =>
        (NameH + items.Max(i => GFX.Gui[i.sprite].Height)) * scale;
}
