using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Celeste.Mod.CelesteRanked.Interop;
using Celeste.Mod.CelesteRanked.Restart;
using Monocle;

namespace Celeste.Mod.CelesteRanked.Mods;

/// Keeps required deps installed without making you press download on each one.
/// Its a single restart you dont have to do anything for.
///
/// Two faster options than the normal one. A) Schedule new downloads to blacklist B)
/// read ranked list and gather downloads in advance if ranked wasnt there originally
/// Thats why we restart

internal static class RankedDeps
{
    public const string OwnModName = "CelesteRanked";
    private const string SnapshotFileName = "ranked-dep-download.json";
    private const string RestartedEnvVar = "CELESTE_RANKED_DEPS_RESTARTED";

    /// <summary>
    /// True only in a process started by one of our own restarts. It limits automatic restarts to
    /// one per chain.
    /// </summary>
    private static bool _restartedByUs;
    private static readonly TimeSpan SnapshotMaxAge = TimeSpan.FromHours(1);

    public static void ReadRestartFlag()
    {
        // Cleared after reading, so the flag reaches only the process our restart launched and not
        // any later one.
        _restartedByUs = Environment.GetEnvironmentVariable(RestartedEnvVar) == "1";
        Environment.SetEnvironmentVariable(RestartedEnvVar, null);
    }

    private static string SnapshotPath => Path.Combine(ScanInstalledMods.ModsDirectory, SnapshotFileName);

    /// Required deps that aren't loaded (by their Name in everest.yaml)
    public static List<EverestModuleMetadata> Missing =>
        CelesteRankedModule.Instance.Metadata.OptionalDependencies
            .Where(dep => !InstalledMods.IsLoaded(dep.Name)).ToList();

    /// Downloads missing+outdated deps and restarts. False if theres nothing to do or we already restarted once.
    public static bool Fetch(Overworld overworld, List<EverestModuleMetadata> missing, List<EverestModuleMetadata> outdated)
    {
        // No second automatic download after a restart we caused, so a download that does not fix
        // things cannot loop.
        if (_restartedByUs) return false;
        List<EverestModuleMetadata> mods = [.. missing, .. outdated];
        if (mods.Count == 0) return false;

        IEnumerable<string> newFiles = missing.Select(m => m.Name);
        if (RankedRestart.CachedWhitelist is { } whitelist)
            newFiles = newFiles.Concat(whitelist.Where(name => ScanInstalledMods.InstalledVersion(name) == null));
        return Start(overworld, mods, newFiles.Distinct(StringComparer.OrdinalIgnoreCase), "missing/outdated");
    }

    /// everything on ranked is on disk but something isnt loaded. Restart and change load order
    public static bool RestartToload(Scene scene, IEnumerable<string> names)
    {
        if (_restartedByUs || RankedRestart.CachedWhitelist is not { } whitelist) return false;
        // Set before restarting so the new process inherits it. It is reset if the restart does
        // not begin.
        Environment.SetEnvironmentVariable(RestartedEnvVar, "1");
        if (RankedRestart.BeginRestartToRanked(scene, whitelist, new HashSet<string>(names, StringComparer.OrdinalIgnoreCase))) return true;

        Environment.SetEnvironmentVariable(RestartedEnvVar, null);
        return false;
    }

    // command with intent to do something after update checks.
    public static bool CanDoSomething(ModUpdatePlan plan) =>
        !_restartedByUs && (plan.Missing.Count > 0 || plan.Outdated.Count > 0
            ? EverestDownloader.Available
            : RankedRestart.CachedWhitelist != null);

    /// Hands the batch to the game's own downloader. False when it Cant or doesnt understand the request, in which case nothing is running.
    private static bool Start(Overworld overworld, List<EverestModuleMetadata> mods, IEnumerable<string> newFiles, string reason)
    {
        if (!EverestDownloader.Available) return false;
        // The snapshot must exist before any download, or new zips cannot be told from old ones.
        if (!RankedRestart.AddExpectedDownloads(newFiles) || !WriteSnapshot()) return false;

        Logger.Log(LogLevel.Info, OwnModName, $"[Deps] Downloading {mods.Count} {reason} mods: {string.Join(", ", mods.Select(m => m.Name))}");
        Environment.SetEnvironmentVariable(RestartedEnvVar, "1");
        if (EverestDownloader.TryStart(overworld, mods)) return true;

        // Rolled back when the downloader does not start, so a leftover snapshot cannot blacklist
        // zips the user adds within the hour.
        Environment.SetEnvironmentVariable(RestartedEnvVar, null);
        try { File.Delete(SnapshotPath); }
        catch (Exception ex) { Logger.Log(LogLevel.Warn, OwnModName, $"[Deps] Couldnt remove download snapshot: {ex.Message}"); }
        return false;
    }

    /// Records the zips that exist before the downloads.
    private static bool WriteSnapshot()
    {
        try { File.WriteAllText(SnapshotPath, JsonSerializer.Serialize(ModFileNames())); return true; }
        catch (Exception ex) { Logger.Log(LogLevel.Warn, OwnModName, $"[Deps] Couldnt write download snapshtot: {ex.Message}"); return false; }
    }

    /// <summary>
    /// Only top-level .zip names are tracked. Folder mods are never snapshotted or blacklisted.
    /// </summary>
    private static List<string> ModFileNames() =>
        [.. Directory.EnumerateFiles(ScanInstalledMods.ModsDirectory, "*.zip").Select(Path.GetFileName)];

    /// Called on the reboot scene, after every restart. If a snapshot from a recent downloader run exists,
    /// any zip not in it was downloaded for ranked, so blacklist it. Stale/missing snapshots are discarded
    /// and nothing blacklisted
    public static void BlacklistNewDownloads()
    {
        string path = SnapshotPath;
        try
        {
            if (!File.Exists(path)) return;
            bool fresh = DateTime.UtcNow - File.GetLastWriteTimeUtc(path) <= SnapshotMaxAge;
            List<string>? known = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path));
            // Deleted before the checks, so a snapshot is used at most once, even when stale or
            // unreadable.
            File.Delete(path);
            if (!fresh || known == null) return;

            HashSet<string> knownSet = new(known, StringComparer.OrdinalIgnoreCase);
            // Example: snapshot [A.zip, B.zip] and folder [A.zip, B.zip, C.zip] give added =
            // [C.zip].
            List<string> added = [.. ModFileNames().Where(file => !knownSet.Contains(file))];
            if (added.Count == 0) return;

            string blacklist = Path.Combine(ScanInstalledMods.ModsDirectory, "blacklist.txt");
            // Appends, so every run that finds new zips writes another marker line before its
            // names.
            File.AppendAllLines(blacklist, new[] { RankedOnlyMarker }.Concat(added));
            Logger.Log(LogLevel.Info, OwnModName, $"[Deps] Ranked only from now on: {string.Join(", ", added)}");
        }
        catch (Exception ex) { Logger.Log(LogLevel.Warn, OwnModName, $"[Deps] Couldnt blacklist new downloads: {ex.Message}"); }
    }

    private const string RankedOnlyMarker = "# Only for ranked instance/added by ranked";
}
