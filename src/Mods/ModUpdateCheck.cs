using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.Helpers;

namespace Celeste.Mod.CelesteRanked.Mods;

/// Batches the startup mod/runtime version checks into the same Ranked restart we already do
/// for missing deps. We start it when its okay for the startup update check to be put off.
/// we Start looking for updates
/// the first time it sees the ranked fetch and the startup update probe both done. read as fast either one is seen finished.
/// Once a scene calls TryApply we settle the gate for good.
/// resolve against configs mods and runtime and if theyre outdated or missing we verify with game update checks
internal static class ModUpdateCheck
{
    /// <summary>
    /// Null until Start runs. While it is null, faulted or yields null, BuildPlan returns null and
    /// nothing is planned.
    /// </summary>
    private static Task<List<RankedConfigClient.ModWhiteListEntry>?>? _fetch;
    /// <summary>
    /// Stays null while BuildPlan returns null, so a later Prep tries again. Once set, it is never
    /// rebuilt.
    /// </summary>
    private static ModUpdatePlan? _plan;

    /// Kick off the whitelist fetch, Call once at mod load, before MainMenu..
    public static void Start() => _fetch ??= RankedConfigClient.FetchModWhiteListEntriesAsync();

    /// True once both network checks have finished.
    public static bool Ready =>
        _fetch?.IsCompleted == true && ModUpdaterHelper.IsAsyncUpdateCheckingDone();

    /// True once TryApply has run.
    public static bool Applied { get; private set; }

    /// <summary>
    /// Set by Prep. TryApply reads it once and clears it, so the plan is acted on at most once.
    /// </summary>
    public static bool WillDoSomething { get; private set; }

    /// Builds the plan and decides if there's something to do (DownloadDependencies instead of TryApply
    /// that's drawing the loading screen.)
    public static void Prep()
    {
        // The first plan built is kept even if later checks would give a different result.
        if (_plan != null || !Ready) return;
        _plan = BuildPlan();
        WillDoSomething = _plan is { Empty: false } && RankedDeps.CanDoSomething(_plan);
    }

    // False means pass through. If it is ranked order the deps and Load()  now
    public static bool TryApply(Overworld overworld)
    {
        // Applied is set before any work, so a repeat call passes through even when this one did
        // nothing.
        if (Applied || !Ready) return false;
        Applied = true;

        // Covers scenes that reach TryApply without an earlier Prep. It does nothing if a plan
        // already exists.
        Prep();
        bool willDoSomething = WillDoSomething;
        WillDoSomething = false;

        if (!willDoSomething) return false;
        // Downloads take priority. Only when nothing is missing or outdated does it restart to
        // load mods already on disk.
        return _plan!.Missing.Count > 0 || _plan.Outdated.Count > 0
            ? RankedDeps.Fetch(overworld, _plan.Missing, _plan.Outdated)
            : RankedDeps.RestartToload(overworld, _plan.OnDiskButNotloaded);
    }
    /// The whitelist is the source for both Missing and Outdated. required deps found in the whitelist take their
    /// minimum version from it instead of from the assemly. A required dep not in the whitelist is assumed up to date.
    public static ModUpdatePlan? BuildPlan()
    {
        // A failed fetch or a null whitelist gives no plan, so WillDoSomething stays false.
        if (_fetch?.IsCompletedSuccessfully != true || _fetch.Result is not { } whitelist) return null;
        // Whitelist names that differ only by case make ToDictionary throw.
        var byName = whitelist.ToDictionary(e => e.Name, StringComparer.OrdinalIgnoreCase);

        // the loaded mod is the one who authored ranked. We skip it or downloading ranked would loop forever.
        var needed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var dep in CelesteRankedModule.Instance.Metadata.OptionalDependencies)
            needed[dep.Name] = dep.VersionString;
        // Runs after the metadata loop, so for a shared name the whitelist MinVersion replaces the
        // dependency's version.
        foreach (var e in whitelist.Where(e => e.Required)) needed[e.Name] = e.MinVersion;

        var missing = new List<EverestModuleMetadata>();
        var onDiskButNotLoaded = new List<string>();
        HashSet<string>? onDisk = null;
        foreach (var (name, version) in needed)
        {
            // A loaded mod counts as present whatever its version. Version gaps only come through
            // the Outdated list.
            if (InstalledMods.IsLoaded(name)) continue;
            // The package scan runs at most once, and only when some needed name is not loaded.
            if ((onDisk ??= ScanInstalledMods.EnumeratePackages().SelectMany(p => p.DeclaredNames).ToHashSet(StringComparer.OrdinalIgnoreCase)).Contains(name))
            {
                // Mods on disk are never downloaded, whatever their version. A restart is what
                // loads them.
                onDiskButNotLoaded.Add(name); continue;
            }
            // A non-required whitelist entry still overrides the version taken from the optional
            // dependency.
            string ver = byName.TryGetValue(name, out var e) ? e.MinVersion : version;
            missing.Add(new EverestModuleMetadata { Name = name, VersionString = ver });
        }

        var outdated = new List<EverestModuleMetadata>();
        // Ranked's own name is dropped here, so it never appears in Outdated.
        if (ModUpdaterHelper.GetAsyncLoadedModUpdates() is { } updates)
            foreach (var (info, metadata) in updates)
                if (!string.Equals(metadata.Name, RankedDeps.OwnModName, StringComparison.OrdinalIgnoreCase))
                    outdated.Add(new EverestModuleMetadata { Name = metadata.Name, VersionString = info.Version });

        return new ModUpdatePlan(missing, outdated, onDiskButNotLoaded);
    }
}
