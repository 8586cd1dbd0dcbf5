/*
 * Draws a centered start countdown over the level. Current checks the match first, then the lobby.
 * A confirmed match start or a lobby countdown outside the waiting room yields a start time, and
 * an unconfirmed match countdown yields a waiting message. The RenderCore hook compares that time
 * with the server clock. It shows a seconds number that grows as the start nears, then a fading
 * GO! for 800 ms.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Navigation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

public static class RaceStartCountdown
{
    // How long "GO!" stays after the start time has passed.
    private const float GoShowMs = 800f;

    public static void Load() => On.Monocle.Engine.RenderCore += OnRenderCore;
    public static void Unload() => On.Monocle.Engine.RenderCore -= OnRenderCore;

    private enum Kind { None, Waiting, Start }

    private static (Kind kind, long atMs, string label) Current()
    {
        var level = Engine.Scene as Level;
        if (level == null) return (Kind.None, 0, "");

        var match = CelesteRankedModule.Match;
        // The lobby is checked only when the match is not in one of these states.
        if (match is { State: MatchState.Countdown or MatchState.Active or MatchState.Finishing })
        {
            if (match.StartConfirmed)
                return (Kind.Start, match.StartAtEpochMs, "Race is about to start!");
            // An unconfirmed Active or Finishing match shows nothing.
            return match.State == MatchState.Countdown
                ? (Kind.Waiting, 0, "Waiting for your opponent.....")
                : (Kind.None, 0, "");
        }

        var lobby = CelesteRankedModule.Lobby;
        if (lobby.CountdownStartAtMs > 0
            && lobby.Stage is LobbyFsm.RaceStage.Countdown or LobbyFsm.RaceStage.Active
            && !QLWaitingRoom.IsLobby(level.Session))
            return (Kind.Start, lobby.CountdownStartAtMs, "About to start!");

        return (Kind.None, 0, "");
    }

    private static void OnRenderCore(On.Monocle.Engine.orig_RenderCore orig, Engine self)
    {
        orig(self);
        var (kind, atMs, label) = Current();
        var remaining = atMs - CelesteRankedModule.Client.ServerNowMs;
        // Start times more than 800 ms in the past draw nothing. For Waiting, atMs is 0 and
        // remaining goes unused.
        if (kind == Kind.None || (kind == Kind.Start && remaining <= -GoShowMs)) return;

        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp,
            null, null, null, Engine.ScreenMatrix);
        try
        {
            var center = new Vector2(960, 480);

            if (kind == Kind.Waiting)
            {
                MatchHud.DrawCenteredText(label, new Vector2(960, 540), 0.6f, Color.White * 0.8f);
                return;
            }

            if (remaining > 0)
            {
                // Big number that grows as the start approaches.
                var secs = remaining / 1000f;
                // Scale stays at 1.3 for 3 s or more and reaches 2.2 at zero. For example, 1.5 s
                // gives a scale of 1.75 and the ceiling shows "2".
                var scale = MathHelper.Lerp(1.3f, 2.2f, 1f - Math.Min(1f, secs / 3f));

                MatchHud.DrawCenteredText($"{Math.Ceiling(secs):0}", center, scale, Color.White);
                MatchHud.DrawCenteredText(label, center + new Vector2(0, 70), 0.55f, Color.White * 0.7f);
                return;
            }

            // "GO!" — remaining is now negative, counting up; fades out at GoShowMs.
            MatchHud.DrawCenteredText("GO!", center, 2.5f, Color.Yellow * (1f + remaining / GoShowMs));
        }
        finally { Draw.SpriteBatch.End(); }
    }

}
