using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using YamlDotNet.Serialization;

namespace Celeste.Mod.CelesteRanked.Mods;

/// <summary>
/// Reads the zips and folders of the Mods folder without loading them: the names, versions and
/// dependencies their everest.yaml declares, and the maps (Maps/*.bin) they hold.
/// </summary>
internal static class ScanInstalledMods
{
    /// <summary>One entry of an everest.yaml.</summary>
    public sealed class ModYaml
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public List<ModYaml> Dependencies { get; set; } = new();
    }

    /// <summary>A zip or folder in the Mods folder with the mods its everest.yaml declares.</summary>
    public sealed record Package(string Path, bool IsZip, List<ModYaml> Mods)
    {
        public string ArchiveName => System.IO.Path.GetFileName(Path);
        public IEnumerable<string> DeclaredNames => Mods.Select(m => m.Name);
    }

    /// <summary>A map of an installed package; ModName is the first mod its package declares.</summary>
    public sealed record ScannedMap(string Sid, string ModName, string LevelSet, string LevelSetName, string DisplayName);

    private static readonly IDeserializer Yaml = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();

    // Find's index of every installed map, built once per Mods folder.
    private static Dictionary<string, ScannedMap> _bySid;
    private static string _indexedDir;

    public static string ModsDirectory => Path.Combine(Everest.PathGame, "Mods");

    public static IEnumerable<Package> EnumeratePackages()
    {
        if (!Directory.Exists(ModsDirectory))
            yield break;
        foreach (string entry in Directory.EnumerateFileSystemEntries(ModsDirectory))
        {
            bool isZip = entry.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
            if (isZip || Directory.Exists(entry))
                yield return new Package(entry, isZip, ReadYaml(entry, isZip));
        }
    }

    /// <summary>The mod names the everest.yaml of a zip or folder declares.</summary>
    public static List<string> DeclaredModNames(string path, bool isZip) => ReadYaml(path, isZip).ConvertAll(m => m.Name);

    /// <summary>The version of the installed mod with this name (ignoring case), or null when none is installed.</summary>
    public static string InstalledVersion(string name) =>
        EnumeratePackages().SelectMany(p => p.Mods)
            .FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))?.Version;

    /// <summary>The names and, through the installed mods' everest.yaml, everything they depend on.</summary>
    public static IEnumerable<string> ExpandDependencyClosure(IEnumerable<string> names)
    {
        var byName = new Dictionary<string, ModYaml>(StringComparer.OrdinalIgnoreCase);
        foreach (ModYaml mod in EnumeratePackages().SelectMany(p => p.Mods))
            byName.TryAdd(mod.Name, mod);
        var closure = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var todo = new Stack<string>(names);
        while (todo.Count > 0)
        {
            string name = todo.Pop();
            if (closure.Add(name) && byName.TryGetValue(name, out ModYaml mod))
                foreach (ModYaml dep in mod.Dependencies)
                    todo.Push(dep.Name);
        }
        return closure;
    }

    public static IEnumerable<ScannedMap> ScanMaps(List<Package> packages)
    {
        foreach (Package package in packages)
        {
            string modName = package.Mods.FirstOrDefault()?.Name;
            foreach (string sid in MapSids(package))
            {
                int slash = sid.LastIndexOf('/');
                string levelSet = slash < 0 ? "" : sid[..slash];
                yield return new ScannedMap(sid, modName, levelSet, Dialog.CleanLevelSet(levelSet), sid[(slash + 1)..]);
            }
        }
    }

    /// <summary>The installed map with this SID (ignoring case), or null.</summary>
    public static ScannedMap Find(string sid)
    {
        if (_bySid == null || _indexedDir != ModsDirectory)
        {
            _bySid = new Dictionary<string, ScannedMap>(StringComparer.OrdinalIgnoreCase);
            foreach (ScannedMap map in ScanMaps(EnumeratePackages().ToList()))
                _bySid.TryAdd(map.Sid, map);
            _indexedDir = ModsDirectory;
        }
        return _bySid.GetValueOrDefault(sid);
    }

    // "Maps/<sid>.bin" entries, '/'-separated.
    private static IEnumerable<string> MapSids(Package package)
    {
        List<string> files;
        if (package.IsZip)
        {
            using ZipArchive zip = ZipFile.OpenRead(package.Path);
            files = zip.Entries.Select(e => e.FullName).ToList();
        }
        else
        {
            string maps = Path.Combine(package.Path, "Maps");
            files = Directory.Exists(maps)
                ? Directory.EnumerateFiles(maps, "*.bin", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(package.Path, f)).ToList()
                : new List<string>();
        }
        return files.Select(f => f.Replace('\\', '/'))
            .Where(f => f.StartsWith("Maps/", StringComparison.Ordinal) && f.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
            .Select(f => f["Maps/".Length..^".bin".Length]);
    }

    private static List<ModYaml> ReadYaml(string path, bool isZip)
    {
        try
        {
            string text;
            if (isZip)
            {
                using ZipArchive zip = ZipFile.OpenRead(path);
                ZipArchiveEntry entry = zip.GetEntry("everest.yaml") ?? zip.GetEntry("everest.yml");
                if (entry == null)
                    return new List<ModYaml>();
                using var reader = new StreamReader(entry.Open());
                text = reader.ReadToEnd();
            }
            else
            {
                string file = new[] { "everest.yaml", "everest.yml" }.Select(n => Path.Combine(path, n)).FirstOrDefault(File.Exists);
                if (file == null)
                    return new List<ModYaml>();
                text = File.ReadAllText(file);
            }
            return Yaml.Deserialize<List<ModYaml>>(text) ?? new List<ModYaml>();
        }
        catch (Exception e)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Mods] Couldn't read the everest.yaml of {path}: {e.Message}");
            return new List<ModYaml>();
        }
    }
}
