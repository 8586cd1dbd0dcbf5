using Celeste;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Match;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteRanked.UI;

/// Front door for every piece of always-visible race HUD: each draw point picks
/// vanilla's arrangement or the panels, so the two stay whole sets.
public static class RaceHud
{
    public static bool IsVanilla =>
        CelesteRankedModule.Settings.Hud == HudStyle.Vanilla;

    /// Panels: the timer banner. Vanilla: timer in the
    /// file-time banner, where a vanilla run's timer sits.
    public static void DrawClock(long ms, float topY = 0f)
    {
        if (IsVanilla)
            VanillaRaceHud.DrawClock(
                VanillaRaceHud.FormatClock(ms), (int)(ms / 3_600_000L));
        else
            MatchHud.DrawTimerBanner(TimeFormat.Run(ms), topY);
    }

    /// Own rooms and deaths: vanilla's second row, or the player panel.
    public static void DrawOwnProgress(string name, int roomsDone, int roomsTotal, int deaths,
                                       Color nameColor)
    {
        if (IsVanilla)
            VanillaRaceHud.DrawProgressLine(roomsDone, roomsTotal, deaths);
        else
            MatchHud.DrawPlayerPanel(name, roomsDone, roomsTotal, deaths, rightAlign: false, nameColor);
    }

    public static void DrawOpponentProgress(string name, int roomsDone, int roomsTotal, int deaths,
                                            Color nameColor)
    {
        // Vanilla style has no opponent row, so nothing is drawn for it.
        if (!IsVanilla)
            MatchHud.DrawPlayerPanel(name, roomsDone, roomsTotal, deaths, rightAlign: true, nameColor);
    }

    /// Callers pass a string only vanilla can show; panels have their own text.
    public static bool TryDrawSubText(string text)
    {
        // Returns false for panels so the caller can draw its own text.
        if (!IsVanilla)
            return false;
        VanillaRaceHud.DrawTextRow(text);
        return true;
    }
}
