using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Mods;
using Monocle;
using CelesteRanked.Tests.Match;
using Xunit;

namespace CelesteRanked.Tests.Wiring;

/// <summary>The startup mod update check: started at load, applied on the main menu, and the reboot after it.</summary>
[Collection("Flows")]
public class ModUpdateCheckTests
{
    /// <summary>A new process: the check has fetched nothing and applied nothing yet.</summary>
    private static void FreshProcess()
    {
        foreach (string name in new[] { "_fetch", "_plan" })
            typeof(ModUpdateCheck).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        foreach (string name in new[] { nameof(ModUpdateCheck.Applied), nameof(ModUpdateCheck.WillDoSomething) })
            typeof(ModUpdateCheck).GetProperty(name).SetValue(null, false);
    }

    private static readonly Type Downloader = typeof(Everest).Assembly.GetType("Celeste.Mod.UI.OuiDependencyDownloader");

    [Fact]
    public void ANewerRequiredVersionOnTheWhitelistIsDownloadedAndBlacklistedAfterTheRestart()
    {
        FreshProcess();
        // The mod names HelperB 1.0.0; the server's whitelist requires 2.0.0 of it.
        List<EverestModuleMetadata> deps = CelesteRankedModule.Instance.Metadata.OptionalDependencies;
        var helper = new EverestModuleMetadata { Name = "HelperB", VersionString = "1.0.0" };
        deps.Add(helper);
        try
        {
            using var host = new WiringHost("--modWhitelist:0:name=HelperB", "--modWhitelist:0:minVersion=2.0.0", "--modWhitelist:0:required=true");
            host.Start();
            Engine.Scene = new OverworldLoader(Overworld.StartMode.MainMenu);
            FlowHost.WaitFor(() => (Engine.Scene as Overworld)?.Current?.GetType() == Downloader, "the dependency downloader");

            var planned = (List<EverestModuleMetadata>)Downloader.GetField("MissingDependencies").GetValue(null);
            Assert.Equal(["HelperB 2.0.0"], planned.Select(m => m.Name + " " + m.VersionString));
            Assert.True(File.Exists(Path.Combine(host.Folder, "Mods", "ranked-dep-download.json")));
            Assert.Equal("1", Environment.GetEnvironmentVariable("CELESTE_RANKED_DEPS_RESTARTED"));

            // The download lands, the game restarts: its load reads our flag and blacklists the new zip for the modded game.
            using (var zip = ZipFile.Open(Path.Combine(host.Folder, "Mods", "HelperB.zip"), ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("everest.yaml").Open()))
                w.Write("- Name: HelperB\n  Version: 2.0.0\n");
            host.Module.Unload();
            host.Module.Load();
            Assert.Null(Environment.GetEnvironmentVariable("CELESTE_RANKED_DEPS_RESTARTED"));
            Assert.Contains("HelperB.zip", File.ReadAllLines(Path.Combine(host.Folder, "Mods", "blacklist.txt")));
            // A process our restart started downloads nothing again.
            Assert.False(RankedDeps.CanDoSomething(new ModUpdatePlan([helper], [], [])));
        }
        finally
        {
            deps.Remove(helper);
        }
    }
}
