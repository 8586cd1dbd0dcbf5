using System.Collections.Generic;

namespace Celeste.Mod.CelesteRanked.Generation;

/// <summary>
/// Bookkeeping for rooms the walk may skip. Rooms holding required collectibles are
/// marked up front; the last room in the recorded order is never skippable.
/// </summary>
internal static class RankedSkippableRooms
{
    private static readonly HashSet<string> _required = new();
    private static readonly List<string> _order = new();

    public static void Reset()
    {
        _required.Clear();
        _order.Clear();
    }

    public static void MarkRequired(string roomName) => _required.Add(roomName);

    public static void SetOrder(IEnumerable<string> roomNames)
    {
        // Replaces the order but keeps the required marks, so marks made before or after this call
        // both count.
        _order.Clear();
        _order.AddRange(roomNames);
    }

    public static IReadOnlyList<string> Order => _order;

    public static bool CanSkip(string roomName)
    {
        // With no recorded order nothing is skippable, because the final room is unknown. A
        // required room stays unskippable even if it is absent from the order.
        if (string.IsNullOrEmpty(roomName) || _order.Count == 0 || _required.Contains(roomName))
            return false;

        // The final room is never skippable.
        return roomName != _order[^1];
    }

    /// <summary>
    /// Logs how many of the ordered rooms can be skipped.
    /// </summary>
    public static void LogSummary()
    {
        int skippable = 0;
        foreach (string roomName in _order)
            if (CanSkip(roomName))
                skippable++;

        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Gen] Skippable rooms: {skippable}/{_order.Count} ({_required.Count} hold required collectibles)");
    }
}
