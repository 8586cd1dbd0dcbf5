using System;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

/// Race HUD in vanilla's style: the timer banner on top, a smaller second row under it.
internal static class VanillaRaceHud
{
    #region Layout
    private const float X = 0f;
    private const float Y = 60f;
    private const float RowH = 38f;
    private const float TextInset = 32f;
    private const float SecondRowScale = 0.6f;
    #endregion Layout

    #region Assets
    private static MTexture _bg;
    /// <summary>
    /// The texture is looked up on first use and then cached.
    /// </summary>
    private static MTexture Bg => _bg ??= GFX.Gui["strawberryCountBG"];
    private static MTexture _skull;
    private static MTexture Skull => _skull ??= GFX.Gui["collectables/skullBlue"];
    private static bool _sized;

    private static void EnsureSized()
    {
        if (_sized)
            return;
        // CalculateBaseSizes must have run once or DrawTime scales by zero.
        SpeedrunTimerDisplay.CalculateBaseSizes();
        _sized = true;
    }
    #endregion Assets

    /// Vanilla walks the clock into its hour digits, 0:00:00.000.
    public static string FormatClock(long ms)
    {
        // Negative times clamp to zero. TotalHours doesn't wrap at 24, so 3,723,456 ms gives
        // "1:02:03.456".
        ms = Math.Max(0, ms);
        var t = TimeSpan.FromMilliseconds(ms);
        return $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}.{t.Milliseconds:000}";
    }

    public static void DrawClock(string text, int hours)
    {
        EnsureSized();
        // The banner widens with the number of hour digits.
        int digitWidth = hours < 10 ? 64 : hours < 100 ? 96 : 128;
        Draw.Rect(X, Y, digitWidth + 2f, RowH, Color.Black);
        Bg.Draw(new Vector2(X + digitWidth, Y));
        SpeedrunTimerDisplay.DrawTime(new Vector2(TextInset, Y + 44f), text, 1f,
            true, false, false, 1f);
    }

    /// Backs the second row, stretched to the content width.
    private static void DrawSecondRowBg(float contentW)
    {
        float baseline = Y + RowH;
        // The tile's right edge lines up with the content end. If the content is narrower than the
        // tile, it clamps to 0.
        float tileX = Math.Max(0f, TextInset + contentW - Bg.Width * SecondRowScale);
        // When the tile alone covers the content, no black fill is needed.
        if (tileX > 0)
            Draw.Rect(X, baseline, tileX + 2f, RowH * SecondRowScale, Color.Black);
        Bg.Draw(new Vector2(X + tileX, baseline), Vector2.Zero, Color.White,
            SecondRowScale);
    }

    private const float SecondRowBaselineY = 66.4f;
    private const float SecondRowAlpha = 0.6f;

    /// The second row's icons sit at the digits' mid height rather than on the baseline.
    private const float SecondRowIconLift = 0.44f;    // digit mid, above the baseline
    private static float SecondRowIconCenter
        => Y + SecondRowBaselineY - ActiveFont.LineHeight * SecondRowScale * SecondRowIconLift;

    // A font slash between the two counts.
    private const float SlashPad = 2f;

    private static float DrawSlash(float x, float baseline)
    {
        ActiveFont.Draw("/", new Vector2(x + SlashPad, baseline), new Vector2(0f, 1f),
            Vector2.One * SecondRowScale, Color.LightGray * SecondRowAlpha);
        // The returned width includes padding on both sides, to match the advance the caller
        // applies.
        return ActiveFont.Measure("/").X * SecondRowScale + 2 * SlashPad;
    }

    // Draws digits in vanilla's timer style and returns their width.
    private static float DrawNumbers(float x, float baseline, string text)
    {
        SpeedrunTimerDisplay.DrawTime(new Vector2(x, baseline), text, SecondRowScale,
            true, false, false, SecondRowAlpha);
        return SpeedrunTimerDisplay.GetTimeWidth(text, SecondRowScale);
    }

    public static void DrawTextRow(string text)
    {
        DrawSecondRowBg(ActiveFont.Measure(text).X * SecondRowScale);
        ActiveFont.DrawOutline(text, new Vector2(TextInset, Y + SecondRowBaselineY),
            new Vector2(0f, 1f), Vector2.One * SecondRowScale,
            Color.White * SecondRowAlpha, 2f, Color.Black * SecondRowAlpha);
    }

    public static void DrawProgressLine(int roomsDone, int roomsTotal, int deaths)
    {
        EnsureSized();
        string doneText = roomsDone.ToString();
        // A total of zero or less drops both the slash and the total.
        string totalText = roomsTotal > 0 ? roomsTotal.ToString() : "";
        float textW = SpeedrunTimerDisplay.GetTimeWidth(doneText, SecondRowScale);
        if (totalText.Length > 0)
            textW += ActiveFont.Measure("/").X * SecondRowScale + 2 * SlashPad +
                SpeedrunTimerDisplay.GetTimeWidth(totalText, SecondRowScale);
        string deathText = deaths.ToString();
        // Skull at 0.7 of the row's line height.
        float skullScale = ActiveFont.LineHeight * SecondRowScale * 0.7f / Skull.Height;
        float skullW = Skull.Width * skullScale;
        // The 12 and 6 gaps must match the advances applied while drawing below, or the background
        // won't fit.
        DrawSecondRowBg(textW + 12f + skullW + 6f +
            SpeedrunTimerDisplay.GetTimeWidth(deathText, SecondRowScale));

        // Both terms are constants, giving 126.4.
        const float baseline = Y + SecondRowBaselineY;
        float x = TextInset;
        x += DrawNumbers(x, baseline, doneText);
        if (totalText.Length > 0)
        {
            x += DrawSlash(x, baseline);
            x += DrawNumbers(x, baseline, totalText);
        }
        // This gap between the room count and the skull matches the 12 measured above.
        x += 12f;
        Skull.DrawJustified(new Vector2(x, SecondRowIconCenter), new Vector2(0f, 0.5f),
            Color.White * SecondRowAlpha, skullScale);
        x += skullW + 6f;
        DrawNumbers(x, baseline, deathText);
    }
}
