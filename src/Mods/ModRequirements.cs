using System.Collections.Generic;
using Celeste.Mod;
using Celeste.Mod.CelesteRanked.Net;

namespace Celeste.Mod.CelesteRanked.Mods;

internal enum ModRequirementStatus { Missing, Satisfied, Outdated }

/// <summary>
/// Compares the mods the ranked instance needs against what you have installed.
/// </summary>
internal readonly record struct ModRequirement(
    string Name,
    string RequiredVersion,
    string? InstalledVersion,
    ModRequirementStatus Status);

/// <summary>
/// Classifies server requirements against installed versions.
/// </summary>
internal static class ModRequirements
{
    /// <summary>Works out the status of every mod the server asked for.</summary>
    public static System.Collections.Generic.List<ModRequirement> Classify(IEnumerable<ModEntry> required)
    {
        var result = new System.Collections.Generic.List<ModRequirement>();

        foreach (ModEntry mod in required)
        {
            string? installed = ScanInstalledMods.InstalledVersion(mod.Name);
            // Not installed means Missing. Installed but failing Satisfies means Outdated.
            ModRequirementStatus status = installed == null
                ? ModRequirementStatus.Missing
                : Satisfies(installed, mod.Version)
                    ? ModRequirementStatus.Satisfied
                    : ModRequirementStatus.Outdated;

            result.Add(new ModRequirement(mod.Name, mod.Version, installed, status));
        }

        return result;
    }

    /// <summary>The mods taht need to be downloaded or updaed.</summary>
    public static System.Collections.Generic.List<ModEntry> NeedingDownload(IEnumerable<ModRequirement> requirements)
    {
        var result = new System.Collections.Generic.List<ModEntry>();
        foreach (ModRequirement requirement in requirements)
        {
            // Both Missing and Outdated mods are returned, at the server's required version.
            if (requirement.Status == ModRequirementStatus.Satisfied) continue;
            
            result.Add(new ModEntry(requirement.Name, requirement.RequiredVersion));
        }

        return result;
    }

    /// <summary>
    /// Is the installed version is good enough (same major or higher, and a built copy like "0.0.0" counts).
    /// </summary>
    public static bool Satisfies(string installed, string required)
    {
        int major = Major(installed);
        // An installed 0.0.x satisfies any requirement, e.g. "0.0.5" against "3.1.0".
        if (major == 0 && Minor(installed) == 0) return true;
        
        // Only the major part is compared: "2.0.0" satisfies "2.9.0", but "1.9" does not satisfy
        // "2.0".
        return major >= Major(required);
    }

    static int Major(string version) => Part(version, 0);
    static int Minor(string version) => Part(version, 1);

    static int Part(string version, int index)
    {
        string[] parts = version.Split('.');
        
        // Absent or non-numeric parts read as 0, so "2-beta" parses as 0.0 and satisfies
        // everything.
        return index < parts.Length && int.TryParse(parts[index], out int part) ? part : 0;
    }
}
