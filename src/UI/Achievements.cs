/*
 * Maps achievement ids to dialog text and GUI icons, shows unlock toasts, and reports waiting-room
 * progress to the server. Load subscribes to level loads, which add one AchievementToast entity
 * per level, and to the client's unlock event, which queues toasts. Each frame the toast's Update
 * calls ReportQueueRoomFlags, which sends newly set session flags and newly finished FrostHelper
 * speed ring times, then ages and expires the toasts. What has been reported is kept in weak
 * tables keyed by session and by ring entity, and the toast queue and list are static, so they
 * outlive any one level.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Celeste.Mod.CelesteRanked.Mods;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.Navigation;

namespace Celeste.Mod.CelesteRanked.UI;

// Achievement names, icons and toasts; reports waiting-room flags and speed ring times to the server.
internal static class Achievements
{
    // Strips a _gold or _at suffix.
    public static string TimedBaseId(string id) =>
        id.EndsWith("_gold", StringComparison.Ordinal) ? id[..^"_gold".Length]
        : id.EndsWith("_at", StringComparison.Ordinal) ? id[..^"_at".Length]
        : id;

    /// <summary>
    /// The dialog key uses the upper-cased id, so "speedrun1_win" looks up
    /// RANKED_ACHIEVEMENT_SPEEDRUN1_WIN.
    /// </summary>
    public static string Name(string id) =>
        Dialog.Clean($"RANKED_ACHIEVEMENT_{id.ToUpperInvariant()}");

    // A stack: the name with its multiplier suffixed; nothing to combine with when it is one.
    public static string Name(string id, int count) =>
        count <= 1 ? Name(id) : $"{Name(id)} (x{count})";

    public static string Description(string id) =>
        Dialog.Clean($"RANKED_ACHIEVEMENT_{id.ToUpperInvariant()}_DESC");

    /// <summary>
    /// An id with no texture under achievements/ falls back to achievements/default.
    /// </summary>
    public static MTexture Icon(string id) =>
        !GFX.Gui.Has($"achievements/{id}") ? GFX.Gui["achievements/default"] : GFX.Gui[$"achievements/{id}"];

    // Waiting-room session flags, each reported once per session while set.
    private static readonly string[] Flags =
    {
        "nice_try", "dash_code_solved", "speedrun1_win", "speedrun2_win", "scavenger_hunt_cat",
        "5to_cat", "6to_cat", "aquarium_cat", "speedchain_cat", "portal_maze_cat",
        "atone_the_cat", "spinner_cat", "2k3_win", "seeker_friend_cat", "speedchain_cat_2",
        "rainbow_coins",
    };
    /// <summary>
    /// Keyed weakly by Session, so a discarded session's set is released with it and a new session
    /// starts with an empty set.
    /// </summary>
    private static readonly ConditionalWeakTable<Session, HashSet<string>> _reported = new();

    // FrostHelper's speed ring challenges, read by reflection; finish times of the listed
    // rings are reported.
    private static readonly string[] TimedRings = { "speedrun_1", "speedrun_2" };
    /// <summary>
    /// Resolved on first use and cached even when null, so a missing type or field logs one warning
    /// and disables ring reporting from then on.
    /// </summary>
    private static readonly Lazy<RingFields> Ring = new(() =>
    {
        // The type is looked up in the assembly that defines the object returned for FrostHelper;
        // with no such mod the whole chain yields null.
        Type speedRing = InstalledMods.Find("FrostHelper")?.GetType().Assembly.GetType("FrostHelper.SpeedRingChallenge");
        var fields = (
            speedRing?.GetField("_finished", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance),
            speedRing?.GetField("_finalTimeSpent", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance),
            speedRing?.GetField("ChallengeNameId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
        );
        if (speedRing == null || fields.Item1 == null || fields.Item2 == null || fields.Item3 == null)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", "[Achievements] FrostHelper speed ring fields not found, no speedrun pbs");
            return null;
        }
        return new(speedRing, fields.Item1, fields.Item2, fields.Item3);
    });
    /// <summary>
    /// Keyed weakly by entity, so each ring instance is reported at most once, and a ring created
    /// anew counts as a new key.
    /// </summary>
    private static readonly ConditionalWeakTable<Entity, object> _reportedRings = new();

    private sealed record RingFields(Type Type, System.Reflection.FieldInfo Finished, System.Reflection.FieldInfo Time, System.Reflection.FieldInfo Name);

    public static void Load()
    {
        Everest.Events.Level.OnLoadLevel += OnLoadLevel;
        CelesteRankedModule.Client.OnAchievementsUnlocked += OnUnlocked;
    }

    public static void Unload()
    {
        Everest.Events.Level.OnLoadLevel -= OnLoadLevel;
        CelesteRankedModule.Client.OnAchievementsUnlocked -= OnUnlocked;
    }

    private static AchievementToast _toast;

    private static void OnLoadLevel(Level level, Player.IntroTypes intro, bool isFromLoader)
    {
        // One toast entity per level; a load into the same level keeps it.
        if (_toast?.Scene == level) return;
        _toast = new AchievementToast();
        level.Add(_toast);
    }

    internal static void ReportQueueRoomFlags(Level level)
    {
        // Reporting happens only in the ranked instance, inside a waiting room, and with an
        // authenticated client; otherwise nothing is sent and the reported set is left as it is.
        if (!CelesteRankedModule.IsRankedInstance || !QLWaitingRoom.IsAny(level.Session)) return;
        if (CelesteRankedModule.Client?.IsAuthenticated != true) return;
        // A new session (retry) restarts the report, or the flags never re-send.
        HashSet<string> flags = _reported.GetOrCreateValue(level.Session);
        foreach (string flag in Flags)
        {
            // An unset flag leaves the set, so it is sent again once it is set again.
            if (!level.Session.GetFlag(flag)) { flags.Remove(flag); continue; }
            // HashSet.Add returns false for a flag already sent in this session, so each flag is
            // sent once while it stays set.
            if (flags.Add(flag)) CelesteRankedModule.Client.SendAchievementFlag(flag);
        }
        ReportRingTimes(level);
    }

    // Each finished ring entity is reported once.
    private static void ReportRingTimes(Level level)
    {
        RingFields speedRing = Ring.Value;
        // If the ring type is not tracked in this level there is no list, and no times are sent.
        if (speedRing == null || !level.Tracker.Entities.TryGetValue(speedRing.Type, out List<Entity> rings)) return;
        foreach (Entity ring in rings)
        {
            if (speedRing.Finished.GetValue(ring) is not true || _reportedRings.TryGetValue(ring, out _)) continue;
            // The ring is marked before its name is checked, so a finished ring with an unlisted
            // name is also skipped on later frames.
            _reportedRings.Add(ring, true);
            if (speedRing.Name.GetValue(ring) is not string name || Array.IndexOf(TimedRings, name) < 0) continue;
            // The time is in ticks; integer division sends whole milliseconds, so 123456789 ticks
            // become 12345 ms.
            if (speedRing.Time.GetValue(ring) is long spent)
                CelesteRankedModule.Client.SendAchievementTime(name, spent / TimeSpan.TicksPerMillisecond);
        }
    }

    /// <summary>
    /// Each unlocked entry is queued with its count, so a stack of three shows as "(x3)".
    /// </summary>
    private static void OnUnlocked(S2C_AchievementsUnlockedPayload p)
    {
        foreach (AchievementCount count in p.Achievements)
            AchievementToast.Enqueue(count.Achievement, count.Count);
    }
}

/// <summary>
/// Shows queued unlocks as cards that slide in from the right edge and stack upward from the bottom
/// of the HUD. The queue and shown list are static, so toasts in progress carry over when a new
/// entity replaces this one.
/// </summary>
internal sealed class AchievementToast : Entity
{
    // A toast on screen: its age and its position in the stack.
    private sealed class Shown
    {
        public required string Id;
        public required int Count;
        /// <summary>
        /// Seconds since the toast appeared, in real time.
        /// </summary>
        public float Timer;
        /// <summary>
        /// Stack position counted from the newest toast, eased toward its target index.
        /// </summary>
        public float Slot;
    }

    /// <summary>
    /// Unlocks that arrive while no toast entity is in a scene wait here for the next one.
    /// </summary>
    private static readonly Queue<(string Id, int Count)> _pending = new();
    private static readonly List<Shown> _shown = new();

    private const float SlideTime = 0.35f;
    private const float HoldTime = 4f;
    private const float ToastW = 480f;
    private const float ToastH = 80f;
    private const float BottomMargin = 40f;
    private const float IconScale = 3f;
    private const float HeaderScale = 0.38f;
    private const float NameScale = 0.62f;
    private const float NameMinScale = 0.4f;
    private const float StackGap = 12f;
    private const float StaggerTime = 0.3f;
    private const float SlotSpeed = 5f;
    private const int MaxShown = 6;

    public AchievementToast()
    {
        // HUD draws in screen space, and the update tags keep toasts and reports running while the
        // game is paused or frozen.
        Tag = Tags.HUD | Tags.Global | Tags.PauseUpdate | Tags.FrozenUpdate;
    }

    public static void Enqueue(string id, int count) =>
        _pending.Enqueue((id, count));

    public override void Update()
    {
        base.Update();
        // Reports the room's flags and ring times every frame.
        if (Scene is Level level) Achievements.ReportQueueRoomFlags(level);

        // At most MaxShown at once, each at least StaggerTime after the previous one.
        if (_shown.Count < MaxShown && (_shown.Count == 0 || _shown[^1].Timer >= StaggerTime) && _pending.TryDequeue(out var next))
        {
            _shown.Add(new Shown { Id = next.Id, Count = next.Count });
            // Vanilla secret chime.
            Audio.Play(SFX.game_gen_secret_revealed);
        }

        // RawDeltaTime is unscaled, so toasts age in real time under slow motion or changed replay
        // speed.
        float dt = Engine.RawDeltaTime;
        for (int i = 0; i < _shown.Count; i++)
        {
            Shown toast = _shown[i];
            toast.Timer += dt;
            // The newest toast targets slot 0 and each older one a slot higher; at 5 slots per
            // second a one-slot shift takes 0.2 s.
            toast.Slot = Calc.Approach(toast.Slot, _shown.Count - 1 - i, dt * SlotSpeed);
        }
        // A toast is removed after 0.35 + 4 + 0.35 = 4.7 s, once it has fully slid out.
        _shown.RemoveAll(t => t.Timer >= SlideTime + HoldTime + SlideTime);
    }

    public override void Render()
    {
        foreach (Shown toast in _shown)
            DrawToast(toast.Id, toast.Count, toast.Timer, toast.Slot);
    }

    private static void DrawToast(string id, int count, float timer, float slot)
    {
        // Slides in, holds, slides back out; the stack eases between slots.
        float progress = Math.Min(
            Ease.CubeOut(Math.Min(timer / SlideTime, 1)),
            Ease.CubeOut(Math.Clamp((SlideTime + HoldTime - timer) / SlideTime, 0f, 1f)));
        // Fully shown, the card's left edge is at 1440; at progress 0 it sits at 1920, just off
        // the right edge.
        float x = 1920f - ToastW * progress;
        // Whole slots move by 92-pixel steps (80 high plus a 12 gap) and the fraction eases with
        // SineInOut, so slot 1.5 puts the card at 960 − 46 − 92 = 822.
        float startY = 960f - (ToastH + StackGap) * Ease.SineInOut(slot % 1f)
            - MathF.Floor(slot) * (ToastH + StackGap);
        HudBanner.DrawBanner(new Vector2(x, startY), ToastW, ToastH);
        MTexture icon = Achievements.Icon(id);
        float iconX = x + 64f + 8f;
        float textX = iconX + icon.Width * IconScale + 20f;
        // The icon is drawn point-sampled, vertically centred on the card.
        MatchHud.HiresPointSampleIdk(() => icon.DrawJustified(
            new Vector2(MathF.Round(iconX), MathF.Round(startY + BottomMargin)), new Vector2(0f, 0.5f), Color.White, IconScale));
        ActiveFont.DrawOutline(Dialog.Clean("RANKED_ACHIEVEMENT_UNLOCKED"), new Vector2(textX, startY + 4f),
            Vector2.Zero, Vector2.One * HeaderScale, Color.White * 0.7f, 1.5f, Color.Black * 0.6f);
        // The name may run up to 20 pixels before the card's right edge.
        float maxWidth = x + ToastW - textX - 20f;
        string name = Achievements.Name(id, count);
        float nameWidth = ActiveFont.Measure(name).X * NameScale;
        // A name twice the available width at 0.62 would shrink to 0.31 but is held at 0.4, and
        // truncation trims the rest; an empty name divides by zero to infinity, which Min caps at
        // 1.
        float nameScale = Math.Max(NameMinScale, NameScale * Math.Min(1f, maxWidth / nameWidth));
        ActiveFont.DrawOutline(HudBanner.TruncateNameToWidth(name, maxWidth, nameScale), new Vector2(textX, startY + 52.8f),
            new Vector2(0f, 0.5f), Vector2.One * nameScale, Color.White, 1.5f, Color.Black * 0.6f);
    }
}
