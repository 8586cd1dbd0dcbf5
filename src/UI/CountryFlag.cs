using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.CelesteRanked;

namespace Celeste.Mod.CelesteRanked.UI;

/// <summary>
/// Draws a player's country flag (shipped in <c>Gui/flags/&lt;Code&gt;.png</c>, ISO 3166-1 alpha-2
/// lower-case) immediately left of their name label: fixed pixel slot, only drawn when the asset exists.
/// </summary>
internal static class CountryFlag
{
    /// <summary>Native flag dimensions (32x24 = 4:3). Scaled to the text size.</summary>
    public const float Width = 32f;
    public const float Height = 24f;

    /// <summary>Gap between the flag's right edge and the name's left edge.</summary>
    public const float Gap = 10f;

    /// <summary>The text scale at which the flag is drawn at its native size; at other text scales
    /// the flag is scaled proportionally.</summary>
    private const float BaseTextScale = 0.48f;

    /// <summary>The full slot the flag occupies, including the trailing <see cref="Gap"/> — at a proportionate
    /// scale (flags are never distorted to fit). Callers reserve this so the name's left edge
    /// stays aligned with the rest of the labels.</summary>
    public static float SlotWidth(float textScale)
        => (Width + Gap) * textScale / BaseTextScale;

    /// <summary>
    /// Draws the flag at <c>x</c>, vertically centred within the text line starting at <c>textY</c>
    /// (<c>ActiveFont.LineHeight * textScale</c>), scaled proportionally with the text.
    /// Returns the width actually occupied including a trailing <see cref="Gap"/> — 0 when there is none
    /// (no code, or the asset is missing for that code).
    /// </summary>
    public static float RenderBeforeText(string code, float x, float textY, float textScale, float a)
    {
        // Both an empty code and a missing asset return 0, so the caller can skip the gap.
        if (string.IsNullOrEmpty(code) || !GFX.Gui.Has("flags/" + code))
            return 0f;

        var tex = GFX.Gui["flags/" + code];
        // At text scale 0.48 the scale is 1, giving a 32×24 flag and a 42-pixel slot. At 0.96 the
        // scale is 2, giving 64×48 and an 84-pixel slot.
        var scale = textScale / BaseTextScale;
        var w = Width * scale;
        var h = Height * scale;
        // Centres the flag in the line box. For example, a 40-pixel line with a 24-pixel flag
        // gives an offset of 8. If the flag is taller than the line, the offset is negative and
        // the flag extends above textY.
        var y = textY + (ActiveFont.LineHeight * textScale - h) / 2f;
        // The scale divides by the texture's own pixel size, so any source resolution is drawn at
        // w × h. Multiplying the colour by a fades the flag together with the text.
        tex.Draw(new Vector2(x, y), Vector2.Zero, Color.White * a, new Vector2(w / tex.Width, h / tex.Height));
        // Returns the same value that SlotWidth reserves, so a drawn flag lines up with rows that
        // only reserved space.
        return SlotWidth(textScale);
    }
}
