using System.Collections.Generic;
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.Mods;
using Celeste.Mod.CelesteRanked.Replay.Recording;

namespace Celeste.Mod.CelesteRanked.Replay;

/// <summary>
/// Whether a replay can be played here: the map it belongs to is available and every
/// mod it requires is installed.
/// </summary>
internal sealed class ReplayCompatibility
{
    /// <summary>
    /// Defaults to true so a Failed() result reports only its reason, not a missing map as well.
    /// </summary>
    public bool MapAvailable = true;
    public string MapSid = "";
    public readonly List<string> Missing = new List<string>();
    public readonly List<string> VersionMismatch = new List<string>();

    public string FailureReason;

    /// <summary>
    /// Version mismatches never affect this; they are informational only.
    /// </summary>
    public bool CanPlay => MapAvailable && Missing.Count == 0 && FailureReason == null;

    // A result that cannot be played, carrying the reason why.
    public static ReplayCompatibility Failed(string reason) => new ReplayCompatibility { FailureReason = reason };

    public IEnumerable<string> Reasons()
    {
        if (!MapAvailable) yield return "Map not installed: " + MapNames.MapName(MapSid);
        if (FailureReason != null) yield return FailureReason;
    }

    public static ReplayCompatibility Check(ReplayFile file)
    {
        var result = new ReplayCompatibility
        {
            MapSid = file.MapSID,
            // The map counts as available if the game knows it, or if the replay's
            // generation inputs can be resolved.
            MapAvailable = AreaData.Get(file.MapSID) != null
                || WatchReplayFlow.TryReadGenerationInputs(file, out _),
        };
        // Names match case-insensitively. If two modules share a name, the later one's version
        // wins.
        var installed = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var mod in Everest.Modules)
        {
            if (mod.Metadata?.Name is { } name)
                installed[name] = InstalledMods.ReplayVersionOf(mod);
        }
        foreach (var dep in file.RequiredMods)
        {
            // Required mods are checked only for presence. Versions are compared from Dependencies
            // below.
            if (!installed.ContainsKey(dep.Name)) result.Missing.Add(dep.Name);
        }
        foreach (var dep in file.Dependencies)
        {
            // Flagged only when the dependency is installed and a version was recorded. The
            // comparison is exact, so "1.0" against "1.0.0" counts as a mismatch.
            if (installed.TryGetValue(dep.Name, out string installedVersion)
                && !string.IsNullOrEmpty(dep.Version) && installedVersion != dep.Version)
            {
                result.VersionMismatch.Add($"{dep.Name} recorded {dep.Version}, installed {installedVersion}");
            }
        }
        return result;
    }
}
