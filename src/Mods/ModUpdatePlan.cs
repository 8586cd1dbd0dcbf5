using System.Collections.Generic;
using Celeste.Mod;

namespace Celeste.Mod.CelesteRanked.Mods;

/// <summary>
/// What would change if you asked for fresh copies.
/// </summary>
internal sealed record ModUpdatePlan(
    List<EverestModuleMetadata> Missing,
    List<EverestModuleMetadata> Outdated,
    List<string> OnDiskButNotloaded)
{
    /// <summary>
    /// True only when there is nothing missing, nothing outdated and nothing in OnDiskButNotloaded.
    /// </summary>
    public bool Empty => Missing.Count == 0 && Outdated.Count == 0 && OnDiskButNotloaded.Count == 0;
}
