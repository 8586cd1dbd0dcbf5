/*
 * Reads the mod's metadata from the repository root, registers and loads the module, and checks
 * that after Initialize it is not the ranked instance. It also checks that its ranked_maps console
 * command lists Forsaken City. Unload sits in finally, so it runs even when an assertion fails.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Celeste.Mod;
using Celeste.Mod.CelesteRanked;
using CelesteRanked.Tests.Replay;
using Monocle;
using Xunit;

namespace CelesteRanked.Tests.EndToEnd;

/// <summary>The module started the way the start (example/) does it, as an idle instance.</summary>
[Collection("Flows")]
public class StartTests
{
    private static string Repo([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), "..", ".."));

    [Fact]
    public void IdleInstanceRegistersFromEverestYamlRunsItsConsoleAndUnloads()
    {
        using var host = new ReplayHost();
        EverestModuleMetadata meta = Everest.Loader.ReadMetadata(Repo())[0];
        Assert.Equal("CelesteRanked", meta.Name);
        CelesteRankedModule module = CelesteRankedModule.Instance;
        module.Metadata = meta;
        Everest.Register(module);
        module.Load();
        try
        {
            module.Initialize();
            Assert.False(CelesteRankedModule.IsRankedInstance);
            Engine.Commands.EnterCommand("ranked_maps");
            Assert.Contains(Engine.Commands.Lines, l => l.Contains("Celeste/1-ForsakenCity"));
        }
        finally
        {
            module.Unload();
        }
    }
}
