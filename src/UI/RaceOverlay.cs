/*
 * Shows a hold-to-view standings panel over the level while in a lobby or a live match. Tick,
 * driven from RaceHud, watches the MatchJournal key. Holding it fades the panel in, and releasing
 * it fades the panel out and resets the scroll. A second press within the double-tap window
 * instead opens the lobby journal or the match chat history. In a lobby, holding the key also
 * drives the shared journal cursor and wheel scrolling. A RenderCore hook draws after the game's
 * frame, rebuilding and sorting the rows from lobby or match state on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Match;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using static Celeste.ActiveFont;
using static Celeste.Mod.CelesteRanked.UI.RaceHud;

namespace Celeste.Mod.CelesteRanked.UI;

public static class RaceOverlay
{
    private const float FadeSeconds = 0.08f;
    private const float DoubleTapSeconds = 0.2f;
    private const int MaxVisibleRows = 12;
    private const float PanelW = 840f;
    private const float RowH = 20f * 2.5f;
    private const float HeaderH = 64f;
    private const float PadX = 24f;
    private const float RowInset = 5f;
    private const float RowGap = 12f * 0.25f;
    private const float RankGap = 14f;
    private const float TextScale = 0.52f;
    private const float HeaderScale = 0.66f;

    /// <summary>
    /// Opacity from 0 to 1, eased in Tick. OnRenderCore skips drawing at or below 0.01.
    /// </summary>
    private static float _alpha;
    private static bool _held;
    private static int _scroll;
    /// <summary>
    /// Set only after Tick has updated the journal cursor. ReleaseCursor deactivates the cursor and
    /// OnRenderCore draws it only while this is true, so the overlay doesn't touch a cursor it
    /// never used.
    /// </summary>
    private static bool _cursorOwned;
    /// <summary>
    /// Set whenever the context is inactive. A key already down stays ignored until it is released
    /// once.
    /// </summary>
    private static bool _ignoreUntilRelease;
    /// <summary>
    /// Starts at 99 so the first press can never count as a double tap.
    /// </summary>
    private static float _sinceRelease = 99f;

    private static MTexture _skull;
    /// <summary>
    /// Loaded on first use, then cached.
    /// </summary>
    private static MTexture Skull => _skull ??= GFX.Gui["collectables/skullBlue"];

    public static void Load()
    {
        On.Monocle.Engine.RenderCore += OnRenderCore;
    }

    public static void Unload()
    {
        On.Monocle.Engine.RenderCore -= OnRenderCore;
        // Close also deactivates the journal cursor if this overlay holds it.
        Close();
    }

    // ---- gating ----------------------------------------------------------

    private static bool InMatch =>
        CelesteRankedModule.Match?.State
            is MatchState.Countdown or MatchState.Active or MatchState.Finishing or MatchState.Disconnected;

    private static bool ContextActive =>
        Engine.Scene is Level
        && !Engine.Scene.Paused
        && !LobbyJournal.IsOpen
        && !MatchChat.IsOpen
        && !HudVisibility.Suppressed
        && (CelesteRankedModule.Lobby?.InLobby == true || InMatch);

    /// <summary>
    /// Only lobbies get a cursor and wheel scrolling; in a match the panel only displays.
    /// </summary>
    private static bool CursorAllowed => CelesteRankedModule.Lobby?.InLobby == true;

    // ---- tick (driven by RaceHud.Tick) -----------------------------------

    public static void Tick()
    {
        // Leaving the context resets everything, and the key must then be released before it
        // counts again.
        if (!ContextActive) { Close(); _ignoreUntilRelease = true; return; }

        // Keeps counting while the key is held and only restarts at release, so it measures the
        // gap since the last release.
        _sinceRelease += Engine.DeltaTime;

        bool down = RankedKeys.MatchJournal.Check;
        if (_ignoreUntilRelease)
        {
            if (down) return;
            _ignoreUntilRelease = false;
        }

        if (down && !_held)
        {
            _held = true;
            // A press within 0.2 s of the last release is a double tap. Resetting to 99 keeps a
            // third quick tap from counting as another double tap. The second tap never sets
            // _held, so its release doesn't restart the timer.
            if (_sinceRelease <= DoubleTapSeconds)
            {
                _held = false;
                _sinceRelease = 99f;
                Close();
                OpenJournal();
                return;
            }
        }
        else if (!down && _held)
        {
            _held = false;
            _sinceRelease = 0f;
            _scroll = 0;
            ReleaseCursor();
        }

        // The step is DeltaTime / 0.08, so a full fade in or out takes 0.08 s at any frame rate.
        _alpha = Calc.Approach(_alpha, _held ? 1f : 0f, Engine.DeltaTime / FadeSeconds);

        if (!_held || !CursorAllowed) return;

        JournalCursor.Update();
        _cursorOwned = true;
        // A positive wheel delta lowers _scroll. DrawPanel clamps it to the valid range.
        if (JournalCursor.WheelDelta != 0) _scroll -= JournalCursor.WheelDelta;
    }

    private static void ReleaseCursor()
    {
        if (!_cursorOwned) return;
        _cursorOwned = false;
        JournalCursor.Deactivate();
    }

    private static void Close()
    {
        _held = false;
        _alpha = 0f;
        _scroll = 0;
        ReleaseCursor();
    }

    private static void OpenJournal()
    {
        // The press is consumed before handing off, with the lobby checked before the match.
        RankedKeys.MatchJournal.ConsumePress();
        if (CelesteRankedModule.Lobby?.InLobby == true) LobbyJournal.OpenFromOverlay(1);
        else if (InMatch) MatchChat.OpenChatHistory();
    }

    // ---- data ------------------------------------------------------------

    private static string CurrentMapName()
    {
        // Priority is the match's map code, then the lobby's map code unless its source is custom,
        // then the level's area SID through MapNames. An empty result hides the header and its
        // rule.
        if (InMatch && !string.IsNullOrEmpty(CelesteRankedModule.Match?.MapCode))
            return CelesteRankedModule.Match.MapCode;

        // Custom maps are unnamed.
        var lobby = CelesteRankedModule.Lobby;
        if (lobby?.MapSource != "custom" && !string.IsNullOrEmpty(lobby?.CurrentMapCode))
            return lobby.CurrentMapCode;

        if (Engine.Scene is not Level level) return "";
        var area = AreaData.Get(level.Session.Area);
        return area == null ? "" : MapNames.MapName(area.SID);
    }

    /// <summary>
    /// Unfinished rows keep FinishTimeMs at long.MaxValue, so any real finish time sorts ahead of
    /// them.
    /// </summary>
    private readonly record struct Row(
        string Name,
        string Progress,
        int Rooms,
        int Deaths,
        bool IsMe,
        bool Finished,
        long FinishTimeMs = long.MaxValue)
    {
        // -1 means "no deaths shown".
        public int Deaths { get; init; } = Deaths;
    }

    private static List<Row> BuildRows()
    {
        var rows = new List<Row>();
        var match = CelesteRankedModule.Match;
        var lobby = CelesteRankedModule.Lobby;

        if (lobby?.InLobby == true)
        {
            var myId = match?.PlayerId;
            var live = lobby.Stage is LobbyFsm.RaceStage.Active or LobbyFsm.RaceStage.MapOver;

            // Before the race goes live, every participant gets a row with the host labelled.
            // These rows are returned unsorted.
            if (!live)
            {
                // Standings start empty: no deaths and nobody finished, in join order.
                foreach (var p in lobby.Participants)
                    rows.Add(new Row(p.Username, p.IsHost ? "Host" : "", 0, -1, p.PlayerId == myId, false));
                return rows;
            }

            // The local row comes from the lobby's own counters, not from Progress, and is skipped
            // when no match PlayerId is known.
            if (myId is not null)
                rows.Add(new Row(match?.PlayerName ?? myId, $"{lobby.RoomsCompleted}/{lobby.TotalRooms}",
                    lobby.RoomsCompleted, lobby.Deaths, true,
                    lobby.LocalFinished, lobby.LocalFinishTimeMs ?? long.MaxValue));

            foreach (var p in lobby.Participants)
            {
                if (p.PlayerId == myId) continue;
                lobby.Progress.TryGetValue(p.PlayerId, out var pr);
                rows.Add(new Row(p.Username, $"{pr.RoomsCompleted}/{pr.TotalRooms}", pr.RoomsCompleted, pr.Deaths,
                    false, pr.FinishTimeMs.HasValue, pr.FinishTimeMs ?? long.MaxValue));
            }
            // Unfinished rows all share long.MaxValue, so the time key ties and rooms and then
            // deaths decide. For example, B finished at 85000, A finished at 90000, D has 5 rooms
            // and 1 death, and C has 5 rooms and 3 deaths, giving the order B, A, D, C.
            return Standings(rows);
        }

        if (match != null)
        {
            // The local player counts as finished only once FinalTimeMs is positive, and that time
            // is used for sorting.
            rows.Add(new Row(match.PlayerName ?? "You", $"{match.RoomsCompleted}/{match.TotalRooms}",
                match.RoomsCompleted, match.Deaths, true, match.FinalTimeMs > 0,
                match.FinalTimeMs > 0 ? match.FinalTimeMs : long.MaxValue));

            // The room total is floored at 1, so a TotalRooms of 0 shows as x/1. A finished
            // opponent is shown with every room, for example 8/8.
            var total = Math.Max(match.TotalRooms, 1);
            var oppFinished = match.OpponentFinishedAt != null;
            var oppRooms = oppFinished ? total : match.OpponentRooms;
            rows.Add(new Row(match.OpponentName ?? "Opponent", $"{oppRooms}/{total}",
                oppRooms, match.OpponentDeaths, false, oppFinished,
                match.OpponentFinishedAt ?? long.MaxValue));
        }
        return Standings(rows);
    }

    /// Finishers rank above in-progress racers, ordered by finish time;
    /// in-progress racers are ordered by rooms, then by fewest deaths.
    private static List<Row> Standings(List<Row> rows) =>
        rows.OrderByDescending(r => r.Finished)
            .ThenBy(r => r.FinishTimeMs)
            .ThenByDescending(r => r.Rooms)
            .ThenBy(r => r.Deaths)
            .ToList();

    // ---- render ----------------------------------------------------------

    private static void OnRenderCore(On.Monocle.Engine.orig_RenderCore orig, Engine self)
    {
        // Runs the game's render first, so the panel draws on top.
        orig(self);
        if (_alpha <= 0.01f) return;

        var rows = BuildRows();
        if (rows.Count == 0) return;

        // Uses its own batch in ScreenMatrix space, which is why layout uses 1920-wide
        // coordinates. The finally block ends the batch even if drawing throws.
        Monocle.Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp,
            null, null, null, Engine.ScreenMatrix);
        try
        {
            DrawPanel(rows);
            if (_cursorOwned) Cursor.Render();
        }
        finally { Monocle.Draw.SpriteBatch.End(); }
    }

    private static void DrawPanel(List<Row> rows)
    {
        var a = Math.Clamp(_alpha, 0f, 1f);
        var visible = Math.Min(rows.Count, MaxVisibleRows);
        // For example, 15 rows with 12 visible clamps the scroll to between 0 and 3.
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, rows.Count - visible));

        // 64 + 12 × 50 + 10 = 674 px at most.
        var panelH = HeaderH + visible * RowH + 10f;
        // As low as the keybind HUD sits on the level select; below the top banner in custom maps.
        var x = (1920f - PanelW) / 2f;
        var y = IsVanilla ? 12f : 66f;

        Monocle.Draw.Rect(x, y, PanelW, panelH, Color.Black * 0.62f * a);

        var mapName = CurrentMapName();
        if (mapName.Length > 0)
        {
            DrawOutline(mapName, new Vector2(x + PanelW / 2f, y + 32f), new Vector2(0.5f, 0.5f),
                Vector2.One * HeaderScale, Color.White * a, 2f, Color.Black * 0.6f * a);

            // Centered; inset from the panel edges.
            var ruleW = Math.Min(Measure(mapName).X * HeaderScale + PadX, PanelW - 48f);
            Monocle.Draw.Rect(x + (PanelW - ruleW) / 2f, y + HeaderH - 8f, ruleW, 2f, Color.White * 0.45f * a);
        }

        // Width is measured from the largest rank shown, for example "15." for rows 4 to 15, so
        // names line up in one column.
        var rankW = Measure($"{_scroll + visible}.").X * TextScale;
        var rowY = y + HeaderH + 4f;
        for (var i = _scroll; i < _scroll + visible; i++)
        {
            DrawRow(rows[i], i + 1, x, rowY, rankW, a);
            rowY += RowH;
        }

        // The footer shows the last visible rank over the total, for example 15/15, only when rows
        // overflow.
        if (rows.Count > visible)
            DrawOutline($"{_scroll + visible}/{rows.Count}", new Vector2(x + PanelW - PadX, y + panelH - 6f),
                new Vector2(1f, 1f), Vector2.One * 0.38f, Color.White * 0.5f * a, 1.5f, Color.Black * 0.5f * a);
    }

    private static void DrawRow(Row row, int rank, float x, float y, float rankW, float a)
    {
        // The local player's row uses full-brightness text and a brighter band.
        var text = (row.IsMe ? Color.White : Color.White * 0.78f) * a;
        var textY = y + RowH / 2f;

        // Height is RowH minus RowGap, leaving a 3 px gap between bands.
        Monocle.Draw.Rect(x + RowInset, y, PanelW - RowInset * 2f, RowH - RowGap,
            Color.White * (row.IsMe ? 0.17f : 0.07f) * a);

        DrawOutline($"{rank}.", new Vector2(x + PadX, textY), new Vector2(0f, 0.5f),
            Vector2.One * TextScale, Color.White * a, 1.5f, Color.Black * 0.6f * a);

        // Names are truncated to 378 px at text scale, which keeps them clear of the right-side
        // columns.
        DrawOutline(HudBanner.TruncateNameToWidth(row.Name, 378f, TextScale), new Vector2(x + PadX + rankW + RankGap, textY),
            new Vector2(0f, 0.5f), Vector2.One * TextScale, text, 1.5f, Color.Black * 0.6f * a);

        // Right aligned: the deaths number, then the skull icon left of it.
        var right = x + PanelW - PadX;
        if (row.Deaths >= 0)
        {
            var deaths = row.Deaths.ToString();
            var numW = Measure(deaths).X * TextScale;
            DrawOutline(deaths, new Vector2(right, textY), new Vector2(1f, 0.5f), Vector2.One * TextScale,
                text, 1.5f, Color.Black * 0.6f * a);
            // After each right-aligned item, `right` moves left by that item's width plus a
            // margin, so the status text ends left of the skull.
            right -= numW + 8f;

            var skullScale = 0.5f;
            var skullW = Skull.Width * skullScale;
            Skull.DrawJustified(new Vector2(right, textY), new Vector2(1f, 0.5f), Color.White * a, skullScale);
            right -= skullW + 22f;
        }

        // "Finished" replaces the progress text. An empty progress value, as for non-hosts before
        // the race, draws nothing.
        var status = row.Finished ? "Finished" : row.Progress;
        if (status.Length > 0)
            DrawOutline(status, new Vector2(right, textY), new Vector2(1f, 0.5f), Vector2.One * TextScale,
                text, 1.5f, Color.Black * 0.6f * a);
    }
}
