using System.Collections.Generic;

namespace Celeste.Mod.CelesteRanked.Entities;

/// <summary>
/// Live state of a ranked seed's berries.
/// </summary>
public class BerrySet
{
    /// <summary>
    /// Number of berries currently held.
    /// </summary>
    public int Carrying = 0;

    /// <summary>
    /// Berry entity IDs already taken, so the same berry doesn't count twice.
    /// </summary>
    public HashSet<EntityID> TakenIDs = new();
}
