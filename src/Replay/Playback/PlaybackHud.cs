/*
 * Draws the replay playback HUD: the top banners, progress panels, a timed warning, a seekable
 * timeline and ghost name tags. A static hook on the engine's render pass draws that content into
 * a HUD canvas before the frame is rendered. The entity's Render then draws the canvas, or draws
 * the same content live when no canvas is ready. Update turns clicks and drags on the timeline
 * into seeks on the replay player. The warning and drag state are static, so every instance shares
 * them, and Load must run before any canvas capture happens.
 */
using System;
using MonoMod.RuntimeDetour;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using Celeste.Mod.CelesteRanked.UI;

namespace Celeste.Mod.CelesteRanked.Replay.Playback;

public sealed class PlaybackHud : Entity
{
    /// <summary>
    /// Owner key passed to every HudLayer call, so begin, end, ready check, draw and clear all
    /// refer to the same canvas.
    /// </summary>
    private const string CanvasOwner = "replay";

    public PlaybackHud()
    {
        // PauseUpdate keeps Update, and with it timeline scrubbing, running while the game is
        // paused.
        Tag = (int)Tags.HUD | (int)Tags.PauseUpdate | (int)Tags.Global;
        Depth = 100;
    }

    public override void Update()
    {
        base.Update();
        if (Scene is Level level)
        {
            // The icon row updates before the timeline because UpdateTimeline reads
            // ReplayIconRow.Eligible.
            ReplayIconRow.Update(level);
            UpdateTimeline();
        }
    }

    /// <summary>
    /// A warning stays on screen for this many seconds. The countdown only runs inside DrawWarning,
    /// so it advances only on frames where the content is drawn.
    /// </summary>
    private const float WarningSeconds = 8f;
    private static float _warningTimer;
    private static string? _warningText;
    private static bool _draggingTimeline;

    /// Hooks the engine's render pass so the replay HUD is captured into its
    /// canvas before the frame is drawn, and the canvas is released after.
    public static void Load()
    {
        On.Monocle.Engine.RenderCore += OnRenderCore;
    }

    public static void Unload()
    {
        On.Monocle.Engine.RenderCore -= OnRenderCore;
    }

    /// <summary>
    /// Capture happens before orig renders the frame, so Render can find a ready canvas. captured
    /// stays false if DrawContent throws, which tells EndCanvas the capture failed. ClearReady runs
    /// after orig, even on failure, so a canvas is used only in the frame that captured it, and the
    /// next frame must capture again.
    /// </summary>
    private static void OnRenderCore(
        On.Monocle.Engine.orig_RenderCore orig, Engine self)
    {
        if (ShouldDraw()
            && Engine.Scene is Level level
            && HudLayer.BeginCanvas(CanvasOwner))
        {
            var captured = false;
            try
            {
                DrawContent(level);
                captured = true;
            }
            finally
            {
                HudLayer.EndCanvas(CanvasOwner, captured);
            }
        }

        try { orig(self); }
        finally
        {
            HudLayer.ClearReady(CanvasOwner);
        }
    }

    /// <summary>
    /// The HUD shows only during playback with the HUD not hidden. It also needs either practice
    /// mode or HUD eligibility from the player.
    /// </summary>
    private static bool ShouldDraw() =>
        ReplayPlayer.IsPlaying
        && !HudVisibility.Hidden
        && (ReplayPlayer.InPractice || ReplayPlayer.HudEligible);

    /// <summary>
    /// Ghost tags are drawn live here rather than captured, since they follow ghost positions in
    /// the level.
    /// </summary>
    public override void Render()
    {
        base.Render();
        if (!ShouldDraw()) return;

        // Ghost name tags — never in practice
        if (!ReplayPlayer.InPractice) RenderGhostTags();

        // The whole content was captured into the canvas.
        if (HudLayer.IsReady(CanvasOwner))
        {
            HudLayer.DrawCanvasInBatch(CanvasOwner);
            return;
        }

        // Fallback: the same content drawn live.
        if (Scene is Level level) DrawContent(level);
    }

    private static void DrawContent(Level level)
    {
        // Practice mode shows only its banner. The panels, warning, timeline and icon row are
        // skipped.
        if (ReplayPlayer.InPractice)
        {
            DrawPracticeBanner();
            return;
        }

        DrawTopBanners();
        DrawPanels();
        DrawWarning();
        RenderTimeline();
        ReplayIconRow.Render(level);
    }

    private static void DrawPanels()
    {
        var (roomsDone, roomTotal) = ReplayPlayer.PrimaryRoomProgress;
        RaceHud.DrawOwnProgress(ReplayPlayer.PrimaryLabel,
            roomsDone, roomTotal, ReplayPlayer.PrimaryDeathsSoFar,
            Color.White);
        // SingleVisibleGhostInfo is a nullable tuple, so the opponent panel is drawn only when it
        // holds a value.
        if (ReplayPlayer.SingleVisibleGhostInfo is (var ghostLabel, var ghostRoomsDone, var ghostRoomsTotal, var ghostDeaths))
        {
            RaceHud.DrawOpponentProgress(
                ghostLabel, ghostRoomsDone, ghostRoomsTotal, ghostDeaths, Color.White);
        }
    }

    private static void DrawWarning()
    {
        // A pending warning is taken once and cleared on the player. A newer one replaces any
        // current text and restarts the timer at 8 seconds.
        if (ReplayPlayer.PendingWarning is { } newWarning)
        {
            _warningText = newWarning;
            _warningTimer = WarningSeconds;
            ReplayPlayer.PendingWarning = null;
        }
        if (_warningTimer <= 0f || _warningText == null) return;
        _warningTimer -= Engine.DeltaTime;
        ActiveFont.DrawOutline(_warningText, new Vector2(960f, 170f),
            new Vector2(0.5f, 0f), Vector2.One * 0.4f, Color.Orange, 2f, Color.Black);
    }

    private static void DrawPracticeBanner()
    {
        const float scale = RoomBannerScale;
        // The banner is the measured text width at 0.45 scale plus 92 pixels, centered on x 960.
        var w = ActiveFont.Measure("PRACTICE").X * scale + 92f;
        const float cy = 26f;
        var x = 960f - w / 2f;
        using var _ = HudBanner.Win(
            "practice", new Rectangle((int)x, 0, (int)w, (int)RoomBannerH));
        HudBanner.DrawTrapezoid(new Vector2(x, 0f), w, RoomBannerH);
        ActiveFont.DrawOutline("PRACTICE", new Vector2(960f, cy),
            new Vector2(0.5f, 0.5f), Vector2.One * scale, Color.Orange,
            1.5f, Color.Black * 0.6f);
    }

    private static void DrawTopBanners()
    {
        // Clock under its own banner, with the room title centered above
        // (so the two banners don't overlap).
        var stackY = 0f;
        var ms = ReplayPlayer.CurrentSessionTimeMs;

        var roomName = ReplayPlayer.PrimaryRoomName;
        var roomTitle = string.IsNullOrEmpty(roomName)
            ? "" : MapNames.RoomName(roomName, ReplayPlayer.CurrentFile?.MapSID);
        // With a title, the room banner is at least the clock banner plus the 70 pixel overhang. A
        // 200 pixel clock banner gives a minimum of 270.
        var timerW = MatchHud.TimerBannerWidth(TimeFormat.Run(ms));
        var roomW = roomTitle.Length == 0
            ? 0f : MathF.Max(RoomBannerWidth(roomTitle,
                timerW + RoomBannerOverhang), timerW);
        // With a title the window height is 52 - 5 + 58 = 105, and without one it is 58.
        var totalH = (roomTitle.Length == 0 ? 0f : RoomBannerH + BannerStackGap)
                     + 58f;
        using var _topBanners = HudBanner.Win(
            "playback_top",
            new Rectangle((int)(960f - roomW / 2), 0, (int)roomW, (int)totalH));

        if (roomTitle.Length > 0)
        {
            DrawRoomBanner(roomTitle, timerW + RoomBannerOverhang);
            // The clock then starts at y 47. The negative gap tucks it 5 pixels under the room
            // banner.
            stackY += RoomBannerH + BannerStackGap;
        }
        RaceHud.DrawClock(ms, stackY);
    }

    /// <summary>
    /// The text width at 0.45 scale plus 60 pixels of padding on each side, never below minWidth.
    /// Text 300 wide gives 135 + 120 = 255.
    /// </summary>
    private static float RoomBannerWidth(string text, float minWidth) =>
        MathF.Max(ActiveFont.Measure(text).X * RoomBannerScale
                  + RoomBannerPadX * 2f, minWidth);

    private static void DrawRoomBanner(string text, float minWidth)
    {
        var w = RoomBannerWidth(text, minWidth);
        const float cy = 26f;
        var x = 960f - w / 2f;
        const float y = 0f;
        using var _ = HudBanner.Win(
            "playback_room", new Rectangle((int)x, (int)y, (int)w,
                (int)RoomBannerH));
        HudBanner.DrawTrapezoid(new Vector2(x, y), w, RoomBannerH);
        ActiveFont.DrawOutline(text,
            new Vector2(960f, y + cy), new Vector2(0.5f, 0.5f),
            Vector2.One * RoomBannerScale, Color.White, 1.5f, Color.Black * 0.6f);
    }

    private static void RenderGhostTags()
    {
        if (!(Engine.Scene is Level level)) return;
        // Dim while the Esc menu is open (nametags otherwise sit on top
        // of it)
        var alpha = EscMenu.IsOpen ? 0.3f : 1f;
        // Only the name and position of each active ghost tag are used.
        foreach (var (name, _, pos, _) in ReplayPlayer.ActiveGhostTags())
        {
            GhostLabel.Draw(level, pos, name, Color.White, alpha);
        }
    }

    /// Timeline bounds on the 1920x1080 HUD.
    private const float TimelineX0 = 300f;
    private const float TimelineX1 = 1620f;
    private const float TimelineH = 16f;
    private const float TimelineY = 970f;
    /// Room-banner height.
    private const float RoomBannerH = 52f;
    /// Room-banner title font scale (`ActiveFont.DrawOutline` scale).
    private const float RoomBannerScale = 0.45f;
    /// Horizontal padding either side of the title text inside its banner.
    private const float RoomBannerPadX = 60f;
    /// Gap between the stacked room-name and clock banners.
    private const float BannerStackGap = -5f;
    /// Extra room-banner width beyond the clock banner, so the title pill
    /// visibly overhangs it.
    private const float RoomBannerOverhang = 70f;
    private const float TimestampScale = 0.42f;
    /// Horizontal gap between the timeline ends and its timestamps.
    private const float TimestampGap = 20f;

    /// <summary>
    /// Maps a frame to x on the bar: frame 0 to 300, half of total to 960, total to 1620. Callers
    /// skip the timeline when the length is 0, so total is never zero here.
    /// </summary>
    static float TimelineFrameX(uint f, uint total) =>
        TimelineX0 + (TimelineX1 - TimelineX0) * (f / (float)total);

    /// <summary>
    /// Spans x 294 to 1626 and y 956 to 1000, which covers the outline and the taller cursor and
    /// death marks.
    /// </summary>
    static Rectangle TimelineHitRect =>
        // Covers the drawn timeline and its cursor with a little slack
        new((int)(TimelineX0 - 6f), (int)(TimelineY - 14f),
            (int)(TimelineX1 + 6f - (TimelineX0 - 6f)),
            (int)(TimelineH + 28f));

    private static void UpdateTimeline()
    {
        var file = ReplayPlayer.CurrentFile;
        // If any requirement is missing, an ongoing drag is dropped, so it cannot resume once the
        // conditions return.
        if (file == null || ReplayPlayer.LengthFrames == 0
            || !ReplayIconRow.Eligible
            || !Cursor.Active)
        {
            _draggingTimeline = false;
            return;
        }

        var total = ReplayPlayer.LengthFrames;

        // Within 10 pixels of a death mark, a click seeks to that death and returns without
        // starting a drag. The first matching event in file order wins.
        if (Cursor.Clicked(TimelineHitRect))
        {
            // Click a death marker to jump there (before the drag starts,
            // so a marker hit doesn't start a scrub)
            foreach (var ev in file.Events)
            {
                if (ev.Type != ReplayEventType.Death) continue;
                if (Math.Abs(Cursor.Position.X
                             - TimelineFrameX(ev.FrameIndex, total)) < 10f)
                {
                    ReplayPlayer.SeekTo(ev.FrameIndex);
                    return;
                }
            }
            _draggingTimeline = true;
        }

        if (_draggingTimeline)
        {
            // Releasing the left button ends the drag. Until then a seek is issued on every
            // update.
            if (!MInput.Mouse.CheckLeftButton)
            {
                _draggingTimeline = false; // release cleanup
                return;
            }
            // The cursor x is clamped to the bar, so dragging past an end seeks to frame 0 or to
            // total. With x at 960 the fraction is 0.5, and a 1000 frame replay seeks to 500.
            var frac = MathHelper.Clamp(
                (Cursor.Position.X - TimelineX0) / (TimelineX1 - TimelineX0),
                0f, 1f);
            ReplayPlayer.SeekTo((long)(frac * total));
        }
    }

    /// Continuous timeline: whole session left→right, white cursor, red
    /// death marks, room boundary ticks and timestamps.
    private static void RenderTimeline()
    {
        var file = ReplayPlayer.CurrentFile;
        var total = ReplayPlayer.LengthFrames;
        if (file == null || total == 0 || !ReplayIconRow.Eligible) return;
        var x0 = TimelineX0;
        var width = TimelineX1 - TimelineX0;
        float FrameX(uint f) => x0 + width * (f / (float)total);

        using var _ = HudBanner.Win("playback_timeline", TimelineHitRect);
        Draw.Rect(x0 - 4f, TimelineY - 4f, width + 8f, TimelineH + 8f,
            Color.Black * 0.55f);
        Draw.Rect(x0, TimelineY, width, TimelineH, Color.DarkSlateGray * 0.8f);

        // The light fill grows from the left edge up to the current cursor frame.
        Draw.Rect(x0, TimelineY, width * (ReplayPlayer.CursorFrame / (float)total),
            TimelineH, Color.LightGray * 0.9f);

        // Boundary ticks at each room transition
        var prevRoom = "";
        foreach (var block in file.Rooms)
        {
            // Blocks with no player frames are skipped without updating prevRoom. A tick is drawn
            // only when the room name changes and the block does not start at frame 0.
            if (block.PlayerFrames.Count == 0) continue;
            if (block.RoomName != prevRoom && block.StartFrame > 0)
                Draw.Rect(FrameX(block.StartFrame), TimelineY - 2f, 2f,
                    TimelineH + 4f, Color.Black * 0.9f);
            prevRoom = block.RoomName;
        }

        foreach (var ev in file.Events)
        {
            if (ev.Type != ReplayEventType.Death) continue;
            Draw.Rect(FrameX(ev.FrameIndex) - 3f, TimelineY - 5f, 6f, TimelineH + 10f,
                Color.Red * 0.9f);
        }

        // The cursor is drawn last so it sits above the fill, ticks and death marks.
        Draw.Rect(FrameX(ReplayPlayer.CursorFrame) - 2f, TimelineY - 7f,
            4f, TimelineH + 14f, Color.White);
        DrawTimestamps(file, 1f);
    }

    private static void DrawTimestamps(ReplayFile file, float alpha)
    {
        const float y = TimelineY + 8f;
        var col = Color.White * alpha;
        // The current time is right-aligned 20 pixels left of the bar, and the total time is
        // left-aligned 20 pixels right of it.
        HudBanner.DrawMonospaceText(
            TimeFormat.Run(ReplayPlayer.CurrentSessionTimeMs),
            new Vector2(TimelineX0 - TimestampGap, y), TimestampScale, col,
            new Vector2(1f, 0.5f));
        HudBanner.DrawMonospaceText(
            TimeFormat.Run(TotalSessionMs(file)),
            new Vector2(TimelineX1 + TimestampGap, y), TimestampScale, col,
            new Vector2(0f, 0.5f));
    }

    /// <summary>
    /// The session length is the session time of the last frame in the last room that has frames. A
    /// file with no frames gives 0.
    /// </summary>
    private static uint TotalSessionMs(ReplayFile file)
    {
        for (var i = file.Rooms.Count - 1; i >= 0; i--)
        {
            if (file.Rooms[i].PlayerFrames.Count > 0)
            {
                return file.Rooms[i].PlayerFrames[^1].SessionTimeMs;
            }
        }
        return 0;
    }
}
