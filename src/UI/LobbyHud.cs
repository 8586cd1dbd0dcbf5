using System;
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI
{
    /// <summary>
    /// In-lobby HUD: elapsed timer, join code, and a live race standings panel (one column of
    /// up to 5 rows, me always among them). Rankings are client-derived from the synced
    /// <see cref="LobbyFsm"/> progress map.
    /// </summary>
    public static class LobbyHud
    {
        private static DateTimeOffset? _waitingRoomEnteredAt;
        /// <summary>HudLayer canvas owner id.</summary>
        private const string CanvasOwner = "lobby";
        /// <summary>Standings row dimensions.</summary>
        private const float StandingsRowW = 340f, StandingsRowH = 44f;
        private const Overworld.StartMode LobbyStartMode = (Overworld.StartMode)5;

        public static void Load()
        {
            On.Monocle.Engine.RenderCore += OnRenderCore;
            On.Monocle.Engine.Update += OnEngineUpdate;
        }

        public static void Unload()
        {
            On.Monocle.Engine.RenderCore -= OnRenderCore;
            On.Monocle.Engine.Update -= OnEngineUpdate;
            _waitingRoomEnteredAt = null;
        }

        private static void OnEngineUpdate(On.Monocle.Engine.orig_Update orig, Engine self, GameTime gameTime)
        {
            orig(self, gameTime);
            if (!CelesteRankedModule.Lobby.InLobby) { _waitingRoomEnteredAt = null; return; }
            // Set once on the first update in the lobby. It is cleared on leaving, so re-entering
            // restarts the timer.
            _waitingRoomEnteredAt ??= DateTimeOffset.UtcNow;
        }

        public static void LeaveLobbyFromJournal(LobbyFsm lobby)
        {
            global::Celeste.Audio.Play("event:/ui/main/button_back");
            // With no client, no leave message is sent, but the local lobby is still reset and the
            // scene still changes.
            CelesteRankedModule.Client?.SendLobbyLeave();
            lobby.Reset();
            // Set before switching to the overworld loader.
            CelesteRankedModule.ReturnToRanked = true;
            Engine.Scene = new OverworldLoader(LobbyStartMode);
        }

        private static void OnRenderCore(On.Monocle.Engine.orig_RenderCore orig, Engine self)
        {
            var lobby = CelesteRankedModule.Lobby;
            Level level = Engine.Scene as Level;
            // `hideHud` is a display preference only.
            bool hideHud = HudVisibility.Hidden;

            // HudLayer.BeginCanvas is only attempted when the HUD is due, so the canvas is never
            // claimed for nothing.
            bool hudCanvas = lobby.InLobby && level != null && !hideHud
                && HudLayer.BeginCanvas(CanvasOwner);
            if (hudCanvas)
            {
                bool rendered = false;
                // EndCanvas is told whether DrawHud finished, so a throw mid-draw is reported as
                // not rendered.
                try { DrawHud(lobby, level); rendered = true; }
                finally { HudLayer.EndCanvas(CanvasOwner, rendered); }
            }

            try
            {
                orig(self);

                // The 3-2-1 countdown still draws while the HUD is hidden.
                if (lobby.InLobby && level != null) DrawHeldCountdown(lobby, level, hideHud);

                // Returning here still runs the finally, and it skips the fallback, so the HUD is
                // never drawn twice.
                if (hudCanvas) return;
            }
            finally { HudLayer.ClearReady(CanvasOwner); }

            // Fallback path: the HUD is drawn after the level in its own SpriteBatch.
            if (!lobby.InLobby || level == null || hideHud) return;

            // Fallback when the canvas was not available.
            SpriteBatch sb = Draw.SpriteBatch;
            sb.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, null, null, Engine.ScreenMatrix);
            try { DrawHud(lobby, level); }
            finally { sb.End(); }
        }

        private static void DrawHud(LobbyFsm lobby, Level level)
        {
            MatchFsm match = CelesteRankedModule.Match;

            // Identity + rating above the clock; vanilla omits it.
            if (!RaceHud.IsVanilla)
                MatchHud.DrawIdentityBlock("IN LOBBY", match?.PlayerName ?? match?.PlayerId ?? "",
                    match?.PlayerElo);

            // Elapsed = wall-clock since entering the waiting room; the session timer once racing.
            if (lobby.Stage == LobbyFsm.RaceStage.None && _waitingRoomEnteredAt != null)
                RaceHud.DrawClock((long)(DateTimeOffset.UtcNow - _waitingRoomEnteredAt.Value).TotalMilliseconds, 0f);
            else if (lobby.Stage == LobbyFsm.RaceStage.Active)
                RaceHud.DrawClock(level.Session.Time / TimeSpan.TicksPerMillisecond, 0f);

            // Upper-right: the join code while waiting, as sub-text when possible.
            if (lobby.Stage == LobbyFsm.RaceStage.None && lobby.Code != null && !RaceHud.TryDrawSubText(lobby.Code))
                // Otherwise as a standalone banner.
                DrawCodeBanner(lobby.Code);
            // While racing: own progress line on vanilla, the standings panel otherwise.
            else if (lobby.Stage == LobbyFsm.RaceStage.Active)
            {
                if (RaceHud.IsVanilla)
                    RaceHud.DrawOwnProgress(match?.PlayerName ?? "",
                        lobby.RoomsCompleted, lobby.TotalRooms, lobby.Deaths, Color.White);
                else
                    DrawLiveStandingsPanel(lobby);
            }
            // The 3-2-1 countdown while the map is being generated.
            else if (lobby.Stage == LobbyFsm.RaceStage.Generating && lobby.EnterAtMs > 0)
                DrawCountdown(lobby.EnterAtMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        /// <summary>
        /// Draws the 3-2-1 countdown in its own SpriteBatch while the HUD is hidden and the
        /// map is being generated.
        /// </summary>
        private static void DrawHeldCountdown(LobbyFsm lobby, Level level, bool hudHidden)
        {
            // Only runs while the HUD is hidden; otherwise DrawHud draws the countdown, so it is
            // never drawn twice.
            if (!hudHidden || lobby.Stage != LobbyFsm.RaceStage.Generating || lobby.EnterAtMs <= 0) return;
            SpriteBatch sb = Draw.SpriteBatch;
            sb.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp,
                null, null, null, Engine.ScreenMatrix);
            try { DrawCountdown(lobby.EnterAtMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()); }
            finally { sb.End(); }
        }

        private static void DrawCountdown(long startAtMs, long nowMs)
        {
            long remainingMs = startAtMs - nowMs;
            // Nothing is drawn once the start time is reached.
            if (remainingMs <= 0) return;
            // Example: 2400 ms left shows "3", and scale is Lerp(1.3, 2.2, 0.2) = 1.48. With more
            // than three seconds left, scale stays 1.3.
            float seconds = remainingMs / 1000f;
            // Scale grows from 1.3 to 2.2 over the last three seconds.
            float scale = MathHelper.Lerp(1.3f, 2.2f,
                1f - Math.Min(1f, seconds / 3f));
            MatchHud.DrawCenteredText($"{Math.Ceiling(seconds):0}",
                new Vector2(960, 480), scale, Color.White);
            MatchHud.DrawCenteredText("Entering map...",
                new Vector2(960, 550), 0.55f, Color.White * 0.7f);
        }

        private static void DrawCodeBanner(string code)
        {
            // A 260-wide banner at 1660 ends at the 1920 right edge.
            float cx = 1660f;
            // `hudA` = occlusion alpha for the banner.
            Rectangle bounds = new((int)cx, 0, 260, 64);
            using HudLayer.Group hudGroup = HudLayer.Begin(
                HudBanner.Occlusion.Alpha("lobby_code", bounds, Engine.DeltaTime), out float hudA);
            HudBanner.DrawBanner(new Vector2(cx, 0), 260, 64, true, false, HudBanner.PanelColor * hudA);
            // Code right-aligned, with a dark outline for contrast.
            ActiveFont.DrawOutline(code, new Vector2(cx + 260 - 16f, 32f), new Vector2(1f, 0.5f),
                Vector2.One * 0.5f, Color.White * 0.95f * hudA, 1.5f, Color.Black * 0.6f * hudA);
        }

        /// <summary>
        /// Live race standings from the synced progress map: up to five rows, with me always
        /// among them and highlighted.
        /// </summary>
        private static void DrawLiveStandingsPanel(LobbyFsm lobby)
        {
            var rows = BuildStandingsRows(lobby, out int myIndex);
            if (rows.Count == 0) return;
            // Right-aligned: 1920 - 340 = 1580.
            float cx = 1920f - StandingsRowW, y = 0f;
            // Rows are 44 high with a 4 gap, and the trailing gap is dropped: 5 rows give 236.
            Rectangle bounds = new((int)cx, (int)y, (int)StandingsRowW, (int)(rows.Count * (StandingsRowH + 4f) - 4f));
            using HudLayer.Group hudGroup = HudLayer.Begin(
                HudBanner.Occlusion.Alpha("lobby_standings", bounds, Engine.DeltaTime), out float hudA);
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                bool mine = i == myIndex;
                Color col = (mine ? Color.White : Color.White * 0.8f) * hudA;
                HudBanner.DrawBanner(new Vector2(cx, y), StandingsRowW, StandingsRowH, true, false,
                    (mine ? new Color(0.35f, 0.30f, 0.05f) : HudBanner.PanelColor) * hudA);
                // Rank prefix, then the name truncated to fit.
                string text = $"{row.Rank}. {HudBanner.TruncateNameToWidth(row.Username, 150f, 0.4f)}";
                ActiveFont.DrawOutline(text, new Vector2(cx + 14, y + StandingsRowH / 2f),
                    new Vector2(0f, 0.5f), Vector2.One * 0.4f, col, 1.5f, Color.Black * 0.6f * hudA);
                ActiveFont.DrawOutline(row.Finished ? "Finished" : $"{row.RoomsCompleted}/{row.TotalRooms}",
                    new Vector2(cx + StandingsRowW - 14, y + StandingsRowH / 2f), new Vector2(1f, 0.5f),
                    Vector2.One * 0.4f, col, 1.5f, Color.Black * 0.6f * hudA);
                y += StandingsRowH + 4f;
            }
        }

        /// <summary>
        /// Sorts the participants (finished first by finish time, then by rooms completed) and
        /// windows them to the top two plus me and my neighbours. The progress map is keyed by
        /// PlayerId.
        /// </summary>
        private static List<StandingsDisplayRow> BuildStandingsRows(LobbyFsm lobby, out int myIndex)
        {
            var entries = new List<StandingEntry>();
            string myId = CelesteRankedModule.Match?.PlayerId;
            if (myId != null)
                entries.Add(new StandingEntry(myId, CelesteRankedModule.Match.PlayerName ?? myId,
                    lobby.RoomsCompleted, lobby.TotalRooms, lobby.LocalFinished, lobby.LocalFinishTimeMs));
            foreach (var c in lobby.Participants)
            {
                if (c.PlayerId == myId) continue;
                if (lobby.Progress.TryGetValue(c.PlayerId, out var p))
                    entries.Add(new StandingEntry(c.PlayerId, c.Username, p.RoomsCompleted, p.TotalRooms, p.FinishTimeMs != null, p.FinishTimeMs));
                else
                    entries.Add(new StandingEntry(c.PlayerId, c.Username, 0, 0, false));
            }
            // Finished racers always sort above unfinished ones, the faster finish first; among
            // unfinished racers more rooms ranks higher. List.Sort is unstable, so unfinished racers
            // tied on rooms can swap order between frames.
            entries.Sort((a, b) => a.Finished == b.Finished
                ? (a.Finished ? Nullable.Compare(a.FinishTimeMs, b.FinishTimeMs) : b.RoomsCompleted.CompareTo(a.RoomsCompleted))
                : a.Finished ? -1 : 1);
            int myEntry = myId != null ? entries.FindIndex(e => e.PlayerId == myId) : -1;
            // Windowed: up to 5 rows, me always among them. Rank is the list position + 1.
            var indices = myEntry < 0 || myEntry <= 1
                ? System.Linq.Enumerable.Range(0, Math.Min(5, entries.Count))
                : new[] { 0, 1, myEntry - 1, myEntry, myEntry + 1 }.Where(i => i >= 0 && i < entries.Count).Distinct();
            var rows = new List<StandingsDisplayRow>();
            // Stays -1 when there is no player id, so no row is highlighted.
            myIndex = -1;
            foreach (int idx in indices)
            {
                if (idx == myEntry) myIndex = rows.Count;
                var e = entries[idx];
                // Rank is the sorted position, so tied racers still get different ranks.
                rows.Add(new StandingsDisplayRow(idx + 1, e.Username, e.RoomsCompleted, e.TotalRooms, e.Finished));
            }
            return rows;
        }

        private readonly record struct StandingEntry(string PlayerId, string Username, int RoomsCompleted, int TotalRooms, bool Finished,
            long? FinishTimeMs = null);
        private readonly record struct StandingsDisplayRow(int Rank, string Username, int RoomsCompleted, int TotalRooms, bool Finished);
    }
}
