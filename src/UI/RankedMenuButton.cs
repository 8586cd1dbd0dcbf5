/*
 * Main-menu button that can show a second line of orange text under its label. The text comes from
 * an optional callback that is called each time the height is read or the button is drawn, so a
 * null result hides the line and shrinks the button back.
 */
using System;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste;

namespace Celeste.Mod.CelesteRanked.UI;


public class RankedMenuButton : MainMenuSmallButton
{
    private readonly Func<string>? _subTextProvider;

    public override float ButtonHeight
    {
        get
        {
            return ActiveFont.LineHeight * ((_subTextProvider?.Invoke() == null) ? 1.25f : 1.75f);
        }
    }

    public RankedMenuButton(string labelName, string iconName, Oui oui, Vector2 targetPosition, Vector2 tweenFrom, Action onConfirm, Func<string>? subTextProvider = null)
        : base(labelName, iconName, oui, targetPosition, tweenFrom, onConfirm)
    {
        _subTextProvider = subTextProvider;
    }

    public override void Render()
    {
        base.Render();

        string? subText = _subTextProvider?.Invoke();
        if (subText == null)
        {
            return;
        }

        // The sub text moves right by up to 32 px as Ease goes from 0 to 1 and moves vertically
        // with the wiggler; it then sits 84 px right of and below Position, anchored at its left
        // edge and vertical middle.
        Vector2 shakeOffset = new Vector2(Monocle.Ease.CubeInOut(Ease) * 32f, Wiggler.Value * 8f);
        Vector2 subTextPosition = Position + shakeOffset + new Vector2(84f, 84f);

        ActiveFont.DrawOutline(subText, subTextPosition, new Vector2(0f, 0.5f), Vector2.One * 0.6f, Color.OrangeRed, 2f, Color.Black);
    }
}
