using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Celeste.Mod.CelesteRanked.Guards;
using Celeste.Mod.CelesteRanked.Navigation;
using MonoMod.Utils;

namespace Celeste.Mod.CelesteRanked.Generation;

/// <summary>What one map is generated from; the generated area carries it as "RankedSettings".</summary>
public sealed class RankedSettings
{
    public string Seed;
    /// <summary>The seed as a number, for everything random in the map.</summary>
    public int IntSeed;
    public GenerationVersions Versions;
    public MapLength Length;
    public Difficulty Difficulty;
    public NumDashes Dashes;
    public StrawberryDensity Strawberries;
    /// <summary>The map sides rooms may come from.</summary>
    public List<AreaKey> EnabledMaps;
    public string[] ExcludedMaps;
    public TestGenerationSpec Spec;
    /// <summary>When set, the map is rebuilt from it instead of walked from the seed.</summary>
    public MapBlueprint Blueprint;
}

/// <summary>
/// Builds generated maps off the main thread. A build's result only comes out of
/// <see cref="Check"/>, on the main thread, which registers the area and calls OnSuccess or OnError.
/// </summary>
public static class RankedMapGenerator
{
    private sealed class Build
    {
        public string Sid;
        public RankedSettings Settings;
        public GenerationInputs Inputs;
        public Task<(LinkedMap Map, List<LevelData> Levels, MapBlueprint Blueprint)> Task;
    }

    private static Build _build;
    private static bool _mapDataGuarded;

    public static Action<AreaKey> OnSuccess { get; set; }
    public static Action<Exception> OnError { get; set; }
    /// <summary>The inputs of the last map built.</summary>
    public static GenerationInputs LastInputs { get; private set; }
    /// <summary>From StartGeneration until Check hands out the result or Abort drops it.</summary>
    public static bool IsGenerating => _build != null;

    public static void Initialize() => LoadConfigs();

    /// <summary>Reads the room configs in mods' content; a config already read isn't read again.</summary>
    public static void LoadConfigs() => RandoLogic.LoadConfigs();

    public static RankedSettings BuildSettings(string seed, TierGenerationParams p, GenerationVersions versions, NumDashes dashes,
        StrawberryDensity strawberries, AreaKey? onlyMap, TestGenerationSpec spec, string[] excludedMaps) => new()
    {
        Seed = seed,
        IntSeed = BitConverter.ToInt32(SHA256.HashData(Encoding.UTF8.GetBytes(seed))),
        Versions = versions,
        Length = p.Length,
        Difficulty = p.Difficulty,
        Dashes = dashes,
        Strawberries = strawberries,
        EnabledMaps = onlyMap is { } only ? new() { only } : RandoPool.SidsFor(versions.Pool)
            .Where(sid => !RandoPool.IsExcluded(sid, excludedMaps ?? Array.Empty<string>())).SelectMany(RandoLogic.SidesOf).ToList(),
        ExcludedMaps = excludedMaps,
        Spec = spec,
    };

    /// <summary>
    /// Starts a build, replacing any running one. The same inputs give the same map and SID on
    /// every client; a blueprint is rebuilt instead of walking the seed. Strawberries not given
    /// (or not a <see cref="StrawberryDensity"/>) are Low.
    /// </summary>
    public static void StartGeneration(string seed, TierGenerationParams p, GenerationVersions versions, NumDashes dashes, string strawberries,
        AreaKey? onlyMap = null, TestGenerationSpec spec = null, string configYaml = null, MapBlueprint blueprint = null, string[] excludedMaps = null)
    {
        LoadConfigs();
        if (configYaml != null) RandoLogic.LoadConfigYaml(configYaml);
        StrawberryDensity density = Enum.TryParse(strawberries, out StrawberryDensity s) ? s : StrawberryDensity.Low;
        RankedSettings settings = BuildSettings(seed, p, versions, dashes, density, onlyMap, spec, excludedMaps);
        settings.Blueprint = blueprint;
        if (blueprint != null) settings.EnabledMaps = blueprint.Areas().ToList();

        // The blueprint is left out, so a rebuild gets the SID of the map it was captured from.
        string testSpec = spec == null ? null : string.Join(";", spec.StartRoom, spec.SingleRoom, spec.FillAvailable,
            string.Join(",", spec.ForcedRooms), string.Join(",", spec.KeyRooms), string.Join(",", spec.Maps), spec.MirrorChance);
        string inputs = string.Join("|", seed, p.Length, p.Difficulty, versions, dashes, density, onlyMap?.SID, onlyMap?.Mode,
            configYaml, testSpec, excludedMaps == null ? null : string.Join(",", excludedMaps));

        var build = new Build
        {
            Sid = "ranked/" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(inputs)), 0, 8).ToLowerInvariant(),
            Settings = settings,
            Inputs = new GenerationInputs(seed, versions, p.Length, p.Difficulty, dashes, density, blueprint, ExcludedMaps: excludedMaps),
        };
        build.Task = Task.Run(() =>
        {
            LinkedMap map = RandoLogic.GenerateMap(settings);
            List<LevelData> levels = RandoLogic.Bake(map);
            HubGuide.Record(map.Rooms, settings);
            return (map, levels, MapBlueprint.Capture(map.Rooms, blueprint?.BakeSeed ?? settings.IntSeed));
        });
        _build = build;
        Logger.Log(LogLevel.Verbose, "CelesteRanked", $"[Gen] Building {build.Sid} from seed {seed}" + (blueprint != null ? " (blueprint)" : ""));
    }

    /// <summary>Drops the running build; nothing is called back for it.</summary>
    public static void Abort() => _build = null;

    /// <summary>
    /// Polled on the main thread. When the build is done, registers its area and calls OnSuccess,
    /// or calls OnError; true on the call that did either.
    /// </summary>
    public static bool Check()
    {
        Build build = _build;
        if (build == null || !build.Task.IsCompleted) return false;
        _build = null;

        if (build.Task.Exception is { } failure)
        {
            Exception ex = failure.InnerException ?? failure;
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Gen] Seed {build.Settings.Seed} failed: {ex.Message}");
            OnError?.Invoke(ex);
            return true;
        }

        AreaKey key = Register(build);
        LastInputs = build.Inputs;
        OnSuccess?.Invoke(key);
        return true;
    }

    private static AreaKey Register(Build build)
    {
        // MapData.Load must not reload a generated map, in whichever instance it was built.
        if (!_mapDataGuarded)
        {
            _mapDataGuarded = true;
            On.Celeste.MapData.Load += InstanceGuards.OnMapDataLoad;
        }

        var (map, levels, blueprint) = build.Task.Result;
        AreaData area = AreaData.Get(build.Sid);
        if (area == null)
        {
            // Looks like the map its start room comes from.
            AreaKey start = map.Rooms[0].Static.Area;
            area = RandoLogic.ShallowCopy(AreaData.Get(start));
            area.SID = build.Sid;
            area.Name = "Ranked " + build.Settings.Seed;
            area.Mode = new[] { RandoLogic.ShallowCopy(AreaData.Get(start).Mode[(int)start.Mode]) };
            area.ID = AreaData.Areas.Count;
            AreaData.Areas.Add(area);
        }

        AreaKey key = area.ToKey(AreaMode.Normal);
        var mapData = new MapData(key) { Levels = levels };
        area.Mode[0].MapData = mapData;
        new DynData<AreaData>(area).Set("RankedSettings", build.Settings);
        var flags = new DynData<MapData>(mapData);
        flags.Set("HasExtendedVariantTriggers", (bool?)levels.Any(l => l.Triggers.Any(t => t.Name.StartsWith("ExtendedVariantMode/"))));
        flags.Set("HasIsaVariantTriggers", (bool?)levels.Any(l => l.Triggers.Any(t => t.Name == "ForceVariantTrigger")));
        RandoLogic.SetBlueprint(area, blueprint);

        RankedSkippableRooms.Reset();
        foreach (LinkedRoom room in map.Rooms)
            if (room.Nodes.Values.Any(n => n.Collectables.Values.Any(c => c.Item1 == LinkedCollectable.Key)))
                RankedSkippableRooms.MarkRequired(room.BakedRoom.Name);
        RankedSkippableRooms.SetOrder(levels.Select(l => l.Name));
        RankedSkippableRooms.LogSummary();

        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Gen] Built {build.Sid}: {levels.Count} rooms from seed {build.Settings.Seed}");
        return key;
    }

    /// <summary>Starts the generated level from its first room, on a fresh session.</summary>
    public static void EnterGeneratedArea(AreaKey key)
    {
        if (new DynData<AreaData>(AreaData.Get(key)).Get<RankedSettings>("RankedSettings") is { } settings)
            CelesteRankedModule.MakeFrankenTilesets(settings);
        OverworldNavigation.EnsureDebugSave();
        SaveData.Instance.CurrentSession = null;
        LevelEnter.Go(new Session(key), false);
    }
}
