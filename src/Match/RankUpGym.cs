using System;
using Celeste.Mod.CelesteRanked.Navigation;
using Celeste.Mod.CelesteRanked.Net;

namespace Celeste.Mod.CelesteRanked.Match;

// After ranking up to a tier with a gym, the next queue visit goes to that tier's gym room.
public static class RankUpGym
{
    /// <summary>
    /// Array order defines rank up versus rank down; Berry and Moonberry have no gym room.
    /// </summary>
    private static readonly string[] TierOrder = { "Berry", "Bronze", "Silver", "Gold", "Platinum", "Moonberry" };

    /// <summary>Gym room of the pending rank-up, else null.</summary>
    public static string? Pending => RoomFor(CelesteRankedModule.Settings.PendingGymTier);

    /// <summary>Maps any tier to room name or null</summary>
    public static string? RoomFor(string? tier) => tier switch
    {
        "Bronze" => "queue-gym-bronze",
        "Silver" => "queue-gym-silver",
        "Gold" => "queue-gym-gold",
        "Platinum" => "queue-gym-plat",
        _ => null,
    };

    // Called for every ranked result; only a move up to a tier with a gym is recorded.
    public static void RecordRankUp(RankUp? up)
    {
        if (up is null || RoomFor(up.Tier) is null) return;
        // An unknown or missing FromTier gives -1 and counts as a move up. Gold to Silver gives to
        // 2 and from 3, which is skipped.
        int to = Array.IndexOf(TierOrder, up.Tier), from = up.FromTier is null ? -1 : Array.IndexOf(TierOrder, up.FromTier);
        if (to <= from) return;
        CelesteRankedModule.Settings.PendingGymTier = up.Tier;
        CelesteRankedModule.Instance.SaveSettings();
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Gym] Ranked up to {up.Tier}, next q goes to {RoomFor(up.Tier)}");
    }

    public static void Clear()
    {
        // Nothing pending means no settings write.
        if (CelesteRankedModule.Settings.PendingGymTier is null) return;
        CelesteRankedModule.Settings.PendingGymTier = null;
        CelesteRankedModule.Instance.SaveSettings();
    }
}
