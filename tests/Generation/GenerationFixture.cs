using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Generation;
using Xunit;

namespace CelesteRanked.Tests.Generation;

/// <summary>The generator is one static state, so its tests run one at a time.</summary>
[CollectionDefinition("Generation", DisableParallelization = true)]
public class GenerationCollection { }

internal static class GenerationFixture
{
    private static bool _ready;

    /// <summary>The placeholder areas and their room configs, and the game and module versions blueprints record.</summary>
    public static void Ready()
    {
        if (_ready) return;
        PlaceholderAreas.Register(Path.Combine(Here(), "..", "..", "stubs", "Celeste", "Content"));
        // Blueprints name the game's version for the vanilla maps' rooms; no game window is needed for that.
        if (global::Celeste.Celeste.Instance == null)
        {
            global::Celeste.Celeste.Instance = (global::Celeste.Celeste)RuntimeHelpers.GetUninitializedObject(typeof(global::Celeste.Celeste));
            global::Celeste.Celeste.Instance.Version = new Version(1, 4, 0, 0);
        }
        if (CelesteRankedModule.Instance == null)
            new CelesteRankedModule { Metadata = new EverestModuleMetadata { Name = "CelesteRanked", VersionString = "1.0.0" } };
        _ready = true;
    }

    private static string Here([CallerFilePath] string file = "") => Path.GetDirectoryName(file);

    public static TierGenerationParams Silver2 => TierMappings.Resolve(RankedTier.Silver, RankedSubTier.II);

    /// <summary>Runs one build through Check, as the game's frames would; throws what OnError got.</summary>
    public static AreaKey Build(string seed, TierGenerationParams p, string[] excluded = null, MapBlueprint blueprint = null)
    {
        Ready();
        AreaKey? key = null;
        Exception error = null;
        RankedMapGenerator.OnSuccess = k => key = k;
        RankedMapGenerator.OnError = e => error = e;
        RankedMapGenerator.StartGeneration(seed, p, GenerationVersions.Current, NumDashes.One, "Low", blueprint: blueprint, excludedMaps: excluded);
        Assert.Null(key);
        DateTime deadline = DateTime.UtcNow.AddSeconds(30);
        while (!RankedMapGenerator.Check())
        {
            Assert.True(DateTime.UtcNow < deadline, "generation timed out");
            Thread.Sleep(5);
        }
        Assert.False(RankedMapGenerator.IsGenerating);
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        return key.Value;
    }

    public static string[] Rooms(AreaKey key) => AreaData.Get(key).Mode[(int)key.Mode].MapData.Levels.Select(l => l.Name).ToArray();
}
