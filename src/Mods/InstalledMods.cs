using System;
using System.Linq;
using Celeste.Mod;
using Microsoft.Xna.Framework.Graphics;

namespace Celeste.Mod.CelesteRanked.Mods;

/// <summary>
/// Read only lookups over the loaded Everest modules.
/// </summary>
internal static class InstalledMods
{
    /// <summary>Finds a loaded module by its metadata name, ignoring case.</summary>
    public static EverestModule? Find(string modName)
        => Everest.Modules.FirstOrDefault(m =>
            string.Equals(m.Metadata?.Name, modName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Matches the first loaded module with that name, ignoring case.
    /// </summary>
    public static bool IsLoaded(string modName) => Find(modName) is not null;

    /// <summary>
    /// Missing metadata or version yields "0.0.0", a form that Satisfies accepts against any
    /// requirement.
    /// </summary>
    public static string ReplayVersionOf(EverestModule mod) => mod.Metadata?.Version?.ToString() ?? "0.0.0";
}
