using System.Linq;
using Celeste;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Net;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

/// The queue's difficulty pick, sent to the server while queuing.
public static class QueueTierPick
{
    /// The tiers the queue offers, each with its win/loss multipliers; null off-queue.
    public static TierEloMultiplier[] Options { get; private set; }
    /// Pending pick, seeded from last time when remembering; null = None.
    public static string Selected { get; private set; }
    public static string SelectedSubTier { get; private set; }
    /// Last tier to reach the server; Poll compares it to what's pending.
    public static string Sent => _sent.tier;
    /// <summary>
    /// (null, null) means nothing has been sent. Sending None also leaves Sent null, so
    /// AwaitingPick stays true.
    /// </summary>
    private static (string tier, string subTier) _sent;

    /// True from QueueJoined until the match forms -- the pause menu's window to change picks.
    public static bool Active => Options != null && CelesteRankedModule.Match?.State == MatchState.Queuing;

    public static bool AwaitingPick => Active && Sent == null;

    public static void OnQueueJoined(S2C_QueueJoinedPayload p, bool keepPick = false)
    {
        // A failed reconnect re-join repeats the same offer; keep the pick the player made.
        if (keepPick && Options != null)
        {
            // Options are refreshed but Selected is kept. Clearing _sent makes Poll resend the
            // pick.
            Options = p.TierPick;
            _sent = (null, null); // pick didn't reach the server's fresh queue entry
            return;
        }
        Options = p.TierPick;
        Selected = null;
        SelectedSubTier = null;
        _sent = (null, null);
        var s = CelesteRankedModule.Settings;
        // A remembered tier is restored only if this queue still offers it.
        if (s.RememberQueueDifficulty && MultiplierFor(s.LastQueueTier) != null)
        {
            Selected = s.LastQueueTier;
            SelectedSubTier = s.LastQueueSubTier;
        }
    }

    public static void Select(string tier, string subTier)
    {
        Selected = tier;
        // The sub-tier is always cleared when the tier is None.
        SelectedSubTier = tier == null ? null : subTier;
        var s = CelesteRankedModule.Settings;
        if (s.RememberQueueDifficulty)
        {
            s.LastQueueTier = Selected;
            s.LastQueueSubTier = SelectedSubTier;
            CelesteRankedModule.Instance.SaveSettings();
        }
    }

    /// Off wipes the remembered tier, so the next queue starts at None.
    public static void SetRemember(bool remember)
    {
        var s = CelesteRankedModule.Settings;
        s.RememberQueueDifficulty = remember;
        // Turning remember on stores the current pick right away.
        s.LastQueueTier = remember ? Selected : null;
        s.LastQueueSubTier = remember ? SelectedSubTier : null;
        CelesteRankedModule.Instance.SaveSettings();
    }

    /// Remembered pick while queuing; otherwise the player's own tier.
    public static string IntendedTier
    {
        get
        {
            var s = CelesteRankedModule.Settings;
            // Options is null outside the queue, so the remembered tier only counts while queuing.
            if (Options != null && s.RememberQueueDifficulty && s.LastQueueTier != null)
                return s.LastQueueTier;
            return CelesteRankedModule.Match?.PlayerTier;
        }
    }

    /// Sends the pending pick once it differs from the last one sent, then restarts the queue clock.
    public static void Poll()
    {
        if (!Active || QueuePause.Paused || (_sent == (Selected, SelectedSubTier)))
            return;
        // Wait while the level is paused.
        if (Engine.Scene is Level { Paused: true })
            return;
        // _sent is updated before sending, so each pick goes out once even if Client is null.
        _sent = (Selected, SelectedSubTier);
        CelesteRankedModule.Client?.SendQueueTier(Selected, SelectedSubTier);
        CelesteRankedModule.Match?.RestartQueueClock();
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Queue] Tier pick sent: {Selected ?? "none"} {SelectedSubTier ?? "any"}");
    }

    /// <summary>
    /// Returns null for None and for tiers this queue doesn't offer.
    /// </summary>
    public static TierEloMultiplier MultiplierFor(string tier)
        => tier == null ? null : Options?.FirstOrDefault(m => m.Tier == tier);
}
