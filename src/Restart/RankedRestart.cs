/*
 * Relaunches the game either as a separate ranked instance or back to the normal modded setup. The
 * server whitelist is fetched once and cached, then turned into a keep set that also holds picked
 * mods, their dependency closures and this mod's own closure. TryWriteModLists sorts every zip and
 * folder in Mods into a generated blacklist or whitelist file. A restart writes those lists, fades
 * the screen, and in the fade callback registers the child launch on the game's shutdown event, so
 * the old process exits before the new one starts. The ranked child gets its own save root through
 * environment variables, and the host's save path is carried along so returning to modded can
 * restore it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Celeste.Mod.CelesteRanked.Mods;
using Celeste.Mod.CelesteRanked.Net;
using Monocle;

namespace Celeste.Mod.CelesteRanked.Restart;

public static class RankedRestart
{
    /// <summary>
    /// used as the log tag and as the mod name whose dependency closure is always kept and whose
    /// folder is the one folder allowed in a whitelist
    /// </summary>
    private const string RankedModName = "CelesteRanked";

    // mods are never added or removed while the game runs, the ranked instance is a relaunch
    // with its own black and white list files in mods/
    // the player's own blacklist.txt is only read, never rewritten
    private const string TempBlacklistFileName = "ranked-temp-blacklist.txt";
    private const string TempWhitelistFileName = "ranked-temp-whitelist.txt";

    /// <summary>
    /// null until a fetch succeeds and stays null after a failed one, so a later PrefetchWhitelist
    /// call tries again; KeepSetFor copies it into a case-insensitive set before use
    /// </summary>
    private static HashSet<string> _cachedWhitelist;
    /// <summary>
    /// stops a second fetch from starting while one is still awaiting, cleared once the result is
    /// stored
    /// </summary>
    private static bool _fetchInFlight;

    // shortcut copies of the ranked lists in mods/, rewritten after each fetch if present
    internal const string ShortCutBlacklistFileName = "ranked-blacklist.txt";
    internal const string ShortCutWhitelistFileName = "ranked-whitelist.txt";

    /// <summary>
    /// exact trimmed line that RemoveStaleBlacklistMarker strips from the user's blacklist.txt
    /// </summary>
    private const string OldRankedOnlyMarker = "# Only for ranked instance/added by ranked";

    // game dir\CelesteRanked\ holds the ranked instance's saves
    internal const string RankedStuffDirName = "CelesteRanked";

    /// <summary>
    /// set to 1 for the ranked child and to 0 when relaunching to modded
    /// </summary>
    private const string RankedMarkerEnvVar = "CELESTE_RANKED_INSTANCE";
    /// <summary>
    /// pointed at the ranked save root for the ranked child, and restored or removed for the modded
    /// one
    /// </summary>
    private const string SavePathEnv = "EVEREST_SAVEPATH";
    /// <summary>
    /// carries the host's own EVEREST_SAVEPATH, or an empty string if it had none, into the ranked
    /// child so the modded relaunch can put it back
    /// </summary>
    private const string HostSavePathEnvVar = "CELESTE_RANKED_HOST_SAVEPATH";

    /// <summary>
    /// set by the first SpawnProcess call so a repeated restart in the same process doesn't
    /// register a second shutdown handler
    /// </summary>
    private static bool _spawnQueued;
    /// <summary>
    /// only read to log how long shutdown took after the request
    /// </summary>
    private static DateTime _restartRequestedAt;

    /// <summary>
    /// only the modded game can launch ranked, and only the ranked instance can return to modded
    /// </summary>
    public static bool CanLaunchRanked => !CelesteRankedModule.IsRankedInstance;

    public static bool CanReturnToModded => CelesteRankedModule.IsRankedInstance;

    public static HashSet<string> CachedWhitelist => _cachedWhitelist;

    /// <summary>
    /// true after the latest fetch gave null, false once a fetch succeeds
    /// </summary>
    public static bool ServerUnreachable { get; private set; }

    /// Rewrites the ranked-blacklist / ranked-whitelist shortcut lists in the Mods dir from the cached whitelist.
    internal static bool WriteShortcutModlists()
    {
        // false without touching disk when nothing is cached; otherwise writes the shortcut pair
        // with no requested names or expected downloads, so the user's blacklist can drop any kept
        // mod outside this mod's own closure
        return _cachedWhitelist != null &&
               TryWriteModLists(_cachedWhitelist, null, null, ShortCutBlacklistFileName, ShortCutWhitelistFileName);
    }

    public static void PrefetchWhitelist()
    {
        // no-op while a fetch runs or once a whitelist is cached, so repeated calls are cheap
        if (_fetchInFlight || _cachedWhitelist != null)
            return;
        _fetchInFlight = true;
        // not awaited, the result lands in the static fields when the fetch finishes
        _ = FetchAsync();
    }

    private static async Task FetchAsync()
    {
        _cachedWhitelist = await RankedConfigClient.FetchModWhitelistNamesAsync();
        ServerUnreachable = _cachedWhitelist == null;
        _fetchInFlight = false;
        // shortcut lists are only refreshed when the shortcut whitelist already exists, never
        // created here
        if (_cachedWhitelist != null &&
            File.Exists(Path.Combine(Everest.PathGame, "Mods", ShortCutWhitelistFileName)))
            WriteShortcutModlists();
    }

    internal sealed record RankedLaunch(
        string Executable, string WorkingDirectory, List<string> Arguments, Dictionary<string, string> Environment);

    /// <summary>
    /// null when the ranked save root can't be prepared, which callers treat as don't launch
    /// ranked; preparing the root creates the save folders and seeds them on first call, so this is
    /// not free of side effects
    /// </summary>
    internal static RankedLaunch RankedLaunchSpec(string blacklistFile, string whitelistFile)
    {
        var gameDir = Everest.PathGame;
        // same executable choice as StartProcess, Celeste.exe on Windows and Celeste elsewhere
        var exeName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Celeste.exe" : "Celeste";
        var rankedSaveRoot = PrepareRankedSaveRoot(gameDir);
        if (rankedSaveRoot == null)
            return null;
        return new RankedLaunch(Path.Combine(gameDir, exeName), gameDir,
            new List<string> { "--blacklist", blacklistFile, "--whitelist", whitelistFile },
            new Dictionary<string, string>
            {
                [RankedMarkerEnvVar] = "1", [SavePathEnv] = rankedSaveRoot,
            });
    }

    public static void RequestLaunchRanked(Scene scene)
    {
        if (!CanLaunchRanked)
            return;

        // without a cached whitelist no keep set can be built, so the press is rejected and a
        // fetch is started for a later press
        if (_cachedWhitelist == null)
        {
            Audio.Play("event:/ui/main/button_invalid");
            PrefetchWhitelist();
            return;
        }

        Audio.Play("event:/ui/main/button_select");
        BeginRestartToRanked(scene, _cachedWhitelist);
    }

    public static void RequestReturnToModded(Scene scene)
    {
        if (!CanReturnToModded)
            return;
        Audio.Play("event:/ui/main/button_select");
        BeginRestartToModded(scene);
    }

    /// keep set for a relaunch: the server whitelist plus the dependency closure of the picked mods and the server closure,
    /// requested holds the picked and server resolved names, which win over the user's blacklist
    private static HashSet<string> KeepSetFor(CustomMapRelaunch relaunch, IEnumerable<string> serverClosure,
        out HashSet<string> requested)
    {
        // assigned before the null check so the out value is always set, left empty when there is
        // no whitelist
        requested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (_cachedWhitelist == null)
        {
            Logger.Log(LogLevel.Warn, RankedModName, "[Restart] No whitelist cached, can't rebuild the keep set");
            return null;
        }

        // picked mods are expanded to their dependency closure, server closure names are added as
        // given without further expansion
        foreach (var name in ScanInstalledMods.ExpandDependencyClosure(relaunch.ExtraKeep))
            requested.Add(name);
        foreach (var name in serverClosure ?? Array.Empty<string>())
            requested.Add(name);
        // the whitelist is copied so the cache is never changed, and whitelistCount lets the log
        // report additions; e.g. a whitelist of 10 plus 3 requested names not in it logs 13 total
        // (3 from the server's dependency graph)
        var keepNames = new HashSet<string>(_cachedWhitelist, StringComparer.OrdinalIgnoreCase);
        var whitelistCount = keepNames.Count;
        foreach (var name in requested)
            keepNames.Add(name);
        Logger.Log(LogLevel.Info, RankedModName,
            $"[Restart] Keeping {relaunch.ExtraKeep.Count} picked mods, {keepNames.Count} total" +
            (keepNames.Count > whitelistCount ? $" ({keepNames.Count - whitelistCount} from the server's dependency graph)" : ""));
        return keepNames;
    }

    /// clean relaunch with picked mods
    /// false when no restart was started.
    internal static bool BeginRestartWithExtraMods(Scene scene, CustomMapRelaunch relaunch)
    {
        // no server closure here, so requested is just the picked mods' closure; the relaunch is
        // written before the lists and a failed write stops the restart
        var keepNames = KeepSetFor(relaunch, null, out var requested);
        if (keepNames == null) return false;
        if (!relaunch.WriteToDisk()) return false;
        return BeginRestartToRanked(scene, keepNames, requested);
    }

    /// writes the relaunch and the temp lists for a restart started from outside,
    /// names of the server closure that are not installed yet are listed as expected downloads
    internal static bool PrepareForExternalRestart(CustomMapRelaunch relaunch,
        IReadOnlyList<string> serverClosure)
    {
        var keepNames = KeepSetFor(relaunch, serverClosure, out var requested);
        if (keepNames == null)
            return false;
        // names in the server closure with no installed version get zip lines in the temp
        // whitelist so they can be loaded once downloaded
        var expected = new List<string>();
        foreach (var name in serverClosure)
            if (ScanInstalledMods.InstalledVersion(name) == null)
                expected.Add(name);
        if (!relaunch.WriteToDisk())
            return false;
        // writes the temp pair, the same files the ranked child is launched with
        return TryWriteModLists(keepNames, requested, expected);
    }

    /// appends expected downloads as zip lines to the temp whitelist, if it exists
    internal static bool AddExpectedDownloads(IEnumerable<string> modNames)
    {
        try
        {
            // only the temp whitelist is touched; if none was written yet nothing is appended and
            // the call still returns true
            var listPath = Path.Combine(Everest.PathGame, "Mods", TempWhitelistFileName);
            if (File.Exists(listPath))
                File.AppendAllLines(listPath, modNames.Select(name => name + ".zip"));
            return true;
        }
        catch (Exception e)
        {
            Logger.Log(LogLevel.Warn, RankedModName, $"[Restart] Couldnt add expected downloads: {e.Message}");
            return false;
        }
    }

    // the ranked instance is launched with the two temp list files in mods/
    // every mod whose declared names are not kept goes to the temp blacklist

    public static bool BeginRestartToRanked(Scene scene, HashSet<string> whitelistNames,
        HashSet<string> requestedNames = null)
    {
        // check the launch spec resolves before the screen fades out
        if (RankedLaunchSpec(TempBlacklistFileName, TempWhitelistFileName) == null)
            return false;

        // lists are written before the fade starts, so a write failure returns false while the
        // current scene is still shown
        if (!TryWriteModLists(whitelistNames, requestedNames))
            return false;
        // the callback runs after the wipe: it only registers the spawn for shutdown, then swaps
        // in an empty scene and asks the engine to exit
        _ = new FadeWipe(scene, false, () =>
        {
            // a non-null file name selects the ranked branch in StartProcess
            SpawnProcess(TempBlacklistFileName);
            Engine.Scene = new Scene();
            Engine.Instance.Exit();
        });
        return true;
    }

    public static void BeginRestartToModded(Scene scene)
    {
        // null means modded: the host save path is restored so the player's own saves are used again
        _ = new FadeWipe(scene, false, () =>
        {
            SpawnProcess(null);
            Engine.Scene = new Scene();
            Engine.Instance.Exit();
        });
    }

    /// <summary>
    /// lines are trimmed and blank or # lines skipped; entries are later matched case-insensitively
    /// against zip and folder names, and a read failure is logged and gives an empty set
    /// </summary>
    private static HashSet<string> ReadUserBlacklist(string modsDir)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var path = Path.Combine(modsDir, "blacklist.txt");
        if (!File.Exists(path))
            return result;
        try
        {
            foreach (var raw in File.ReadAllLines(path))
            {
                var entry = raw.Trim();
                if (entry.Length == 0 || entry.StartsWith("#"))
                    continue;
                result.Add(entry);
            }
        }
        catch (Exception e)
        {
            Logger.Log(LogLevel.Warn, RankedModName, $"[Restart] Couldn't read blacklist.txt: {e.Message}");
        }

        return result;
    }

    /// <summary>
    /// defaults write the temp pair, WriteShortcutModlists passes the shortcut names; both files
    /// are written only after the whole scan finishes, and any exception is logged and gives false
    /// </summary>
    private static bool TryWriteModLists(HashSet<string> keepNames, HashSet<string> requestedNames = null,
        IEnumerable<string> expectedDownloads = null,
        string blacklistFile = TempBlacklistFileName, string whitelistFile = TempWhitelistFileName)
    {
        try
        {
            var modsDir = Path.Combine(Everest.PathGame, "Mods");
            var blacklist = new List<string>
            {
                "# Auto generated by CelesteRanked for a one time ranked only restart.",
                "# Safe to delete... regenerated each time."
            };
            var whitelist = new List<string>
            {
                "# Auto generated by CelesteRanked for a one time ranked only restart.",
                "# Safe to delete... regenerated each time."
            };
            var userBlacklist = ReadUserBlacklist(modsDir);
            // this mod and its dependencies always load
            var ranked = new HashSet<string>(
                ScanInstalledMods.ExpandDependencyClosure(new[] { RankedModName }),
                StringComparer.OrdinalIgnoreCase);
            // copied into a case-insensitive set before this mod's closure is added, so the
            // caller's set is left unchanged
            keepNames = new HashSet<string>(keepNames, StringComparer.OrdinalIgnoreCase);
            keepNames.UnionWith(ranked);

            // every zip and directory in mods/ goes to exactly one list, by the mod names it declares
            foreach (var entry in Directory.EnumerateFileSystemEntries(modsDir))
            {
                var isZip = entry.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
                // plain files other than zips appear in neither list
                if (!isZip && !Directory.Exists(entry))
                    continue;
                var fileName = Path.GetFileName(entry);
                var declared = ScanInstalledMods.DeclaredModNames(entry, isZip);
                // kept when any declared name is in the keep set; e.g. a zip declaring A and B
                // with only B kept still goes to the whitelist
                var keep = declared.Exists(keepNames.Contains);
                // pinned means a requested name or a name from this mod's closure; e.g. a kept zip
                // listed in blacklist.txt goes to the generated blacklist unless it is pinned, in
                // which case it stays whitelisted
                var pinned = (requestedNames != null && declared.Exists(requestedNames.Contains)) ||
                             declared.Exists(ranked.Contains);
                // requested and vital mods beat the user's blacklist
                if (keep && !pinned && userBlacklist.Contains(fileName))
                    keep = false;
                // this check uses exact case on the declared names, unlike the set lookups above
                if (keep && !isZip && !declared.Contains(RankedModName))
                    keep = false; // only zips are kept, apart from this mod's own folder
                (keep ? whitelist : blacklist).Add(fileName);
            }

            // expected downloads (names with no copy on disk yet) get a zip line each
            foreach (var name in expectedDownloads ?? Array.Empty<string>())
                whitelist.Add(name + ".zip");

            // both files are overwritten in full on each call
            File.WriteAllLines(Path.Combine(modsDir, blacklistFile), blacklist);
            File.WriteAllLines(Path.Combine(modsDir, whitelistFile), whitelist);
            return true;
        }
        catch (Exception e)
        {
            Logger.Log(LogLevel.Warn, RankedModName, $"[Restart] Failed to write temp mod lists: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// blacklist.txt is only rewritten when some line, once trimmed, equals the old marker,
    /// otherwise it is left as is; errors are logged, not thrown
    /// </summary>
    public static void RemoveStaleBlacklistMarker()
    {
        var blacklistPath = Path.Combine(Everest.PathGame, "Mods", "blacklist.txt");
        try
        {
            if (!File.Exists(blacklistPath))
            {
                return;
            }

            var lines = File.ReadAllLines(blacklistPath);
            // the remaining lines are written back untrimmed and in order
            var filtered = lines.Where(line => line.Trim() != OldRankedOnlyMarker).ToArray();
            if (filtered.Length == lines.Length)
            {
                return;
            }

            File.WriteAllLines(blacklistPath, filtered);
            Logger.Log(LogLevel.Info, RankedModName,
                "[Restart] Removed old ranked only marker from blacklist.txt");
        }
        catch (Exception e)
        {
            Logger.Log(LogLevel.Warn, RankedModName, $"[Restart] Couldnt clean blacklist.txt: {e.Message}");
        }
    }

    // the ranked instance keeps its saves in game dir/CelesteRanked/Saves.
    // on first run the player's settings and mod settings are copied over if present,
    // so bindings, language and volume carry over
    private static string PrepareRankedSaveRoot(string gameDir)
    {
        // returns the CelesteRanked root, which RankedLaunchSpec puts in EVEREST_SAVEPATH, or null
        // after any IO failure
        try
        {
            var root = Path.Combine(gameDir, RankedStuffDirName);
            var saves = Path.Combine(root, "Saves");
            // first run means Saves did not exist before CreateDirectory, so seeding happens once
            // and a later deleted settings file is not copied again unless Saves itself is removed
            var firstRun = !Directory.Exists(saves);
            Directory.CreateDirectory(saves);

            if (firstRun)
            {
                var playerSaves = UserIO.GetSaveFilePath();
                var names = new List<string> { "settings.celeste" };
                if (Directory.Exists(playerSaves))
                    // Everest's own settings are not copied, a fresh file is written below
                    foreach (var file in Directory.GetFiles(playerSaves, "modsettings-*.celeste"))
                        if (Path.GetFileName(file) != "modsettings-Everest.celeste")
                            names.Add(Path.GetFileName(file));
                foreach (var name in names)
                {
                    var src = Path.Combine(playerSaves, name);
                    var dst = Path.Combine(saves, name);
                    // files already in the ranked saves are never overwritten, and a missing
                    // source is skipped
                    if (File.Exists(src) && !File.Exists(dst))
                    {
                        File.Copy(src, dst);
                        Logger.Log(LogLevel.Info, RankedModName,
                            $"[Restart] Seeded ranked {name} from players own stuff");
                    }
                }

                // Everest settings for the instance, launching without the intro
                var everest = Path.Combine(saves, "modsettings-Everest.celeste");
                // the player's own Everest settings were left out of the copy above, so this fresh
                // file takes their place
                if (!File.Exists(everest))
                {
                    File.WriteAllText(everest, "CurrentVersion: instance-pinned\n" +
                                               "DebugModeInEverest: false\n" +
                                               "CompatibilityMode: None\n" +
                                               "AutoUpdateModsOnStartup: true\n" +
                                               "LaunchWithoutIntro: true\n" +
                                               "TitleScreenType: vanilla\n");
                }
            }

            return root;
        }
        catch (Exception e)
        {
            Logger.Log(LogLevel.Warn, RankedModName,
                $"[Restart] Couldnt prepare the ranked save dir, falling back to shared saves: {e.Message}");
            return null;
        }
    }

    // --blacklist/--whitelist pairs naming one of these lists are not passed on to the new process
    private static readonly HashSet<string> OwnListFiles = new()
    {
        TempBlacklistFileName, TempWhitelistFileName, ShortCutBlacklistFileName, ShortCutWhitelistFileName
    };

    /// <summary>
    /// current args without the executable, dropping a --blacklist or --whitelist flag together
    /// with its value when the value is one of this mod's list files; e.g. --blacklist
    /// ranked-temp-blacklist.txt --foo gives just --foo, while --blacklist blacklist.txt passes
    /// through, as does a trailing flag with no value
    /// </summary>
    private static IEnumerable<string> PassthroughArgs()
    {
        var args = Environment.GetCommandLineArgs().Skip(1).ToList();
        for (var i = 0; i < args.Count; i++)
        {
            var isListFilePair = args[i] is "--blacklist" or "--whitelist";
            if (isListFilePair && i + 1 < args.Count && OwnListFiles.Contains(args[i + 1]))
            {
                // skip the value as well as the flag
                i++;
                continue;
            }

            yield return args[i];
        }
    }

    // the new process is started once this one shuts down
    private static void SpawnProcess(string blacklistFileName)
    {
        // only used in log text
        var target = blacklistFileName == null ? "modded" : "ranked";
        try
        {
            // the server connection is closed first, even when a spawn is already queued
            CelesteRankedModule.Client?.Dispose();
        }
        catch (Exception e)
        {
            Logger.Log(LogLevel.Warn, RankedModName, $"[Restart] Failed closing the connection before relaunch: {e.Message}");
        }

        if (_spawnQueued)
        {
            Logger.Log(LogLevel.Warn, RankedModName, $"[Restart] Restart to {target} requested agaiin, already queued just ignore");
            return;
        }

        _spawnQueued = true;
        _restartRequestedAt = DateTime.UtcNow;
        Logger.Log(LogLevel.Info, RankedModName,
            $"[Restart] restart to {target} requested by pid {Environment.ProcessId}. New process starts after this shuts down!!");

        // the handler starts the child during Everest's shutdown; this process's exit itself comes
        // from the fade callback
        Everest.Events.Celeste.OnShutdown += () =>
        {
            Logger.Log(LogLevel.Info, RankedModName,
                $"[Restart] shutdown reached {(DateTime.UtcNow - _restartRequestedAt).TotalMilliseconds:0}ms after the request. Starting {target} process");
            StartProcess(blacklistFileName);
        };
    }

    /// <summary>
    /// all steps sit in one try so a failure is logged instead of escaping the shutdown handler
    /// </summary>
    private static void StartProcess(string blacklistFileName)
    {
        try
        {
            var gameDir = Everest.PathGame;
            var exeName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Celeste.exe" : "Celeste";

            var psInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(gameDir, exeName),
                WorkingDirectory = gameDir,
                UseShellExecute = false // the child inherits this process's environment
            };
            // FNA and FNA3D variables of the current process are not passed on
            foreach (var key in psInfo.Environment.Keys.ToList())
                if (key.StartsWith("FNA_", StringComparison.Ordinal) ||
                    key.StartsWith("FNA3D_", StringComparison.Ordinal))
                    psInfo.Environment.Remove(key);
            // passthrough args come first, the ranked list arguments are appended after them
            foreach (var arg in PassthroughArgs())
                psInfo.ArgumentList.Add(arg);
            if (blacklistFileName != null)
            {
                // the spec is built again here, preparing the save root a second time; returning
                // on null starts no process at all
                var spec = RankedLaunchSpec(blacklistFileName, TempWhitelistFileName);
                if (spec == null)
                {
                    Logger.Log(LogLevel.Error, RankedModName, "[Restart] Ranked saves folder not available, not launching ranked");
                    return;
                }

                foreach (var arg in spec.Arguments)
                    psInfo.ArgumentList.Add(arg);
                foreach (var (key, value) in spec.Environment)
                    psInfo.Environment[key] = value;
                // only a modded host records its save path, a ranked instance relaunching to
                // ranked keeps the inherited value
                if (!CelesteRankedModule.IsRankedInstance)
                    psInfo.Environment[HostSavePathEnvVar] =
                        Environment.GetEnvironmentVariable(SavePathEnv) ?? "";
            }
            else
            {
                // modded branch: the marker is set to 0 and the host's save path is put back from
                // the carried variable, or removed when it was empty, so the child does not get
                // the ranked save root
                psInfo.Environment[RankedMarkerEnvVar] = "0";
                var hostSavePath = Environment.GetEnvironmentVariable(HostSavePathEnvVar);
                if (string.IsNullOrEmpty(hostSavePath))
                    psInfo.Environment.Remove(SavePathEnv);
                else
                    psInfo.Environment[SavePathEnv] = hostSavePath;
                psInfo.Environment.Remove(HostSavePathEnvVar);
            }

            // a missing executable is only logged; Process.Start is still attempted and any
            // exception it throws lands in the catch
            if (!File.Exists(psInfo.FileName))
                Logger.Log(LogLevel.Error, RankedModName, $"[Restart] Executable not found at {psInfo.FileName}");

            // using disposes this process's handle at once, the child keeps running
            using var process = Process.Start(psInfo);
            // savePath is null when the variable was removed, and the log then shows empty quotes
            psInfo.Environment.TryGetValue(SavePathEnv, out var savePath);
            Logger.Log(LogLevel.Info, RankedModName,
                $"[Restart] started pid {process?.Id ?? (object)"none"}: {psInfo.FileName} {string.Join(" ", psInfo.ArgumentList)} " +
                $"(ranked={psInfo.Environment[RankedMarkerEnvVar]}, savepath='{savePath}')");
        }
        catch (Exception e)
        {
            Logger.Log(LogLevel.Error, RankedModName, $"[Restart] Failed to relaunch Celeste: {e}");
        }
    }
}
