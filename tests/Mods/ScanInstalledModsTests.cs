/*
 * Builds a temporary game folder holding one zipped mod and one folder mod, and checks that
 * installed mods are scanned from their everest.yaml files and map paths without being loaded. The
 * same folder backs the dependency closure, the map index and the verdicts on versions that are
 * asked for. Every class here that changes Everest.PathGame is in the GameFolder collection, so
 * they never run in parallel.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Celeste.Mod;
using Celeste.Mod.CelesteRanked.Mods;
using Celeste.Mod.CelesteRanked.Net;
using Xunit;

namespace CelesteRanked.Tests.Mods;

/// <summary>Tests that point Everest.PathGame at a folder of their own run one at a time.</summary>
[CollectionDefinition("GameFolder", DisableParallelization = true)]
public class GameFolderCollection { }

/// <summary>A game folder whose Mods hold a zip (MapMod 2.1.0, one map, needs HelperA) and a folder (HelperA 1.3.0, needs HelperB).</summary>
public sealed class ModsFolder : IDisposable
{
    /// <summary>
    /// Saved so Dispose can point Everest back at the game folder that was in use before.
    /// </summary>
    private readonly string _oldGame = Everest.PathGame;
    /// <summary>
    /// A fresh temporary folder for each fixture, deleted with everything in it on Dispose.
    /// </summary>
    public readonly string Game = Directory.CreateTempSubdirectory("ranked-ui-").FullName;
    public string Mods => Path.Combine(Game, "Mods");

    public ModsFolder()
    {
        Everest.PathGame = Game;
        // Creating HelperA's Maps/Helper folder also creates Mods and HelperA on the way.
        Directory.CreateDirectory(Path.Combine(Mods, "HelperA", "Maps", "Helper"));
        using (var zip = ZipFile.Open(Path.Combine(Mods, "MapMod.zip"), ZipArchiveMode.Create))
        {
            // The zip's yaml declares MapMod 2.1.0 needing HelperA 1.0.0; the empty .bin under
            // Maps gives one map, Author/MySet/1-First, and the png is a file that is not a map.
            Add(zip, "everest.yaml", "- Name: MapMod\n  Version: 2.1.0\n  Dependencies:\n    - Name: HelperA\n      Version: 1.0.0\n");
            Add(zip, "Maps/Author/MySet/1-First.bin", "");
            Add(zip, "Graphics/Atlases/Gui/x.png", "");
        }
        // HelperA is a plain folder that declares version 1.3.0 and depends on HelperB, which is
        // not installed.
        File.WriteAllText(Path.Combine(Mods, "HelperA", "everest.yaml"),
            "- Name: HelperA\n  Version: 1.3.0\n  DLL: HelperA.dll\n  Dependencies:\n    - Name: HelperB\n      Version: 0.1.0\n");
        File.WriteAllText(Path.Combine(Mods, "HelperA", "Maps", "Helper", "Gym.bin"), "");
        // An empty blacklist, so no package is excluded.
        File.WriteAllText(Path.Combine(Mods, "blacklist.txt"), "");
    }

    private static void Add(ZipArchive zip, string name, string text)
    {
        // Disposing the writer flushes the text into the entry before the next entry is created,
        // since a zip in create mode allows only one open entry at a time.
        using var w = new StreamWriter(zip.CreateEntry(name).Open());
        w.Write(text);
    }

    public void Dispose()
    {
        Everest.PathGame = _oldGame;
        // A recursive delete removes the zip and the folder mod along with the folder.
        Directory.Delete(Game, true);
    }
}

[Collection("GameFolder")]
public class ScanInstalledModsTests : IClassFixture<ModsFolder>
{
    private readonly ModsFolder _folder;
    public ScanInstalledModsTests(ModsFolder folder)
    {
        _folder = folder;
        // Sets the path again because another class in the collection may have moved it since this
        // fixture was created.
        Everest.PathGame = folder.Game;
    }

    [Fact]
    public void ZipsAndFoldersAreReadWithoutLoading()
    {
        Assert.Equal(_folder.Mods, ScanInstalledMods.ModsDirectory);
        // Sorted by name, the folder package comes first and the zip second; a zip keeps its
        // extension in ArchiveName.
        var packages = ScanInstalledMods.EnumeratePackages().OrderBy(p => p.ArchiveName).ToList();
        Assert.Equal(["HelperA", "MapMod.zip"], packages.Select(p => p.ArchiveName));
        Assert.Equal(["HelperA"], packages[0].DeclaredNames);
        // DeclaredModNames reads the names straight from a given archive.
        Assert.Equal(["MapMod"], ScanInstalledMods.DeclaredModNames(Path.Combine(_folder.Mods, "MapMod.zip"), isZip: true));

        // The lookup ignores case, so "mapmod" finds MapMod; a mod that is only named as a
        // dependency has no installed version.
        Assert.Equal("2.1.0", ScanInstalledMods.InstalledVersion("mapmod"));
        Assert.Equal("1.3.0", ScanInstalledMods.InstalledVersion("HelperA"));
        Assert.Null(ScanInstalledMods.InstalledVersion("HelperB"));
    }

    [Fact]
    public void DependencyClosureFollowsEveryInstalledYaml()
    {
        // MapMod pulls in HelperA, whose yaml adds HelperB; HelperB is in the closure though it is
        // not installed, and an unknown name comes back unchanged.
        Assert.Equal(["HelperA", "HelperB", "MapMod"], ScanInstalledMods.ExpandDependencyClosure(["MapMod"]).Order());
        Assert.Equal(["HelperA", "HelperB"], ScanInstalledMods.ExpandDependencyClosure(["HelperA"]).Order());
        Assert.Equal(["Unknown"], ScanInstalledMods.ExpandDependencyClosure(["Unknown"]));
    }

    [Fact]
    public void MapsAreFoundWithTheirModAndLevelSet()
    {
        var maps = ScanInstalledMods.ScanMaps(ScanInstalledMods.EnumeratePackages().ToList()).OrderBy(m => m.Sid).ToList();
        // A map's SID is its path under Maps without the .bin extension, found in zip and folder
        // mods alike.
        Assert.Equal(["Author/MySet/1-First", "Helper/Gym"], maps.Select(m => m.Sid));
        // LevelSet is the SID without its last segment, and DisplayName is that last segment.
        Assert.Equal(("MapMod", "Author/MySet", "1-First"), (maps[0].ModName, maps[0].LevelSet, maps[0].DisplayName));
        Assert.Equal("HelperA", maps[1].ModName);

        Assert.Equal("MapMod", ScanInstalledMods.Find("Author/MySet/1-First")?.ModName);
        // Find ignores case and returns null for a SID that was not scanned.
        Assert.Equal("Gym", ScanInstalledMods.Find("helper/gym")?.DisplayName);
        Assert.Null(ScanInstalledMods.Find("Author/MySet/2-Missing"));
    }
}

[Collection("GameFolder")]
public class ModRequirementsTests : IClassFixture<ModsFolder>
{
    public ModRequirementsTests(ModsFolder folder) => Everest.PathGame = folder.Game;

    /// <summary>
    /// Across these cases the installed major version must be at least the required one, except
    /// that a 0.0.x build passes anything; 1.9 against 2.0 and 0.1.0 against 1.0.0 both fail.
    /// </summary>
    [Theory]
    [InlineData("2.0.0", "2.9.0", true)]   // only the major part counts
    [InlineData("3.0.0", "2.4.1", true)]
    [InlineData("1.9", "2.0", false)]
    [InlineData("0.0.5", "3.1.0", true)]   // a built copy (0.0.x) passes anything
    [InlineData("0.1.0", "1.0.0", false)]
    public void SatisfiesComparesMajorVersions(string installed, string required, bool ok) =>
        Assert.Equal(ok, ModRequirements.Satisfies(installed, required));

    [Fact]
    public void EachRequirementGetsAVerdictAgainstTheModsFolder()
    {
        // MapMod's 2.1.0 meets 2.0.0; HelperA's 1.3.0 is below major version 2, so it is Outdated;
        // HelperB is absent, so it is Missing.
        var verdicts = ModRequirements.Classify([new ModEntry("MapMod", "2.0.0"), new ModEntry("HelperA", "2.0.0"), new ModEntry("HelperB", "1.0.0")]);
        Assert.Equal([ModRequirementStatus.Satisfied, ModRequirementStatus.Outdated, ModRequirementStatus.Missing], verdicts.Select(v => v.Status));
        Assert.Equal(["2.1.0", "1.3.0", null], verdicts.Select(v => v.InstalledVersion));
        // Only the Outdated and Missing verdicts need a download, and they come back as the
        // requested entries.
        Assert.Equal([new ModEntry("HelperA", "2.0.0"), new ModEntry("HelperB", "1.0.0")], ModRequirements.NeedingDownload(verdicts));
    }
}
