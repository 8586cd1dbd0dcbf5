using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using MonoMod.Utils;

namespace Celeste.Mod.CelesteRanked.Generation;

/// <summary>
/// The room pool and the generator itself: a seeded walk from a start room that links room exits
/// into a route of the requested length, ending in a room with a finish. Everything it decides
/// comes from the seed and the room order, so every client builds the same map.
/// </summary>
public static class RandoLogic
{
    /// <summary>Rooms per map for each length (the start and the finish included).</summary>
    private static int RoomCount(MapLength length) => length == MapLength.Short ? 5 : 8;

    /// <summary>Walks tried before the pool counts as unable to fill the map.</summary>
    private const int Attempts = 300;

    /// <summary>The folder of room configs (YAML, any depth) in mods' content.</summary>
    private const string ConfigAssets = "RankedConfig";

    private static readonly object Lock = new();
    private static readonly HashSet<string> _packs = new();
    private static readonly Dictionary<(string Sid, AreaMode Mode), List<RandoConfigRoom>> _configs = new();
    private static readonly Dictionary<(string Sid, AreaMode Mode), List<StaticRoom>> _built = new();
    private static StaticRoom[] _allRooms = Array.Empty<StaticRoom>();
    private static readonly ConditionalWeakTable<AreaData, MapBlueprint> _blueprints = new();
    private static readonly MethodInfo MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Every loaded config room, by map SID, side and config order, whatever order they were
    /// loaded in; blueprints and test specs count copies by this order.
    /// </summary>
    public static IEnumerable<StaticRoom> AllRooms => _allRooms;

    internal static T ShallowCopy<T>(T o) => (T)MemberwiseClone.Invoke(o, null);

    /// <summary>Reads the room configs in mods' content (once each); rooms are built by <see cref="EnsureLoaded"/>.</summary>
    internal static void LoadConfigs()
    {
        lock (Lock)
            if (Everest.Content.TryGet(ConfigAssets, out ModAsset folder, true))
                foreach (ModAsset asset in Yamls(folder).OrderBy(a => a.PathVirtual, StringComparer.Ordinal))
                    if (_packs.Add(asset.PathVirtual))
                        using (var reader = new StreamReader(asset.Stream))
                            AddPack(reader.ReadToEnd());
    }

    private static IEnumerable<ModAsset> Yamls(ModAsset folder) =>
        folder.Children.SelectMany(a => a.Type == typeof(AssetTypeDirectory) ? Yamls(a) : a.Type == typeof(AssetTypeYaml) ? new[] { a } : Enumerable.Empty<ModAsset>());

    /// <summary>Adds a config pack given as text (once).</summary>
    internal static void LoadConfigYaml(string yaml)
    {
        lock (Lock)
            if (_packs.Add(yaml)) AddPack(yaml);
    }

    private static void AddPack(string yaml)
    {
        foreach (var (sid, mode, rooms) in RandoConfig.Parse(yaml).ToList())
        {
            if (!_configs.TryGetValue((sid, mode), out var list)) _configs[(sid, mode)] = list = new();
            list.AddRange(rooms);
        }
    }

    /// <summary>The SIDs with room configs that are installed.</summary>
    internal static List<string> ConfigSids()
    {
        lock (Lock)
            return _configs.Keys.Select(k => k.Sid).Distinct().Where(s => AreaData.Get(s) != null).ToList();
    }

    /// <summary>The sides of a map that have room configs.</summary>
    internal static IEnumerable<AreaKey> SidesOf(string sid)
    {
        lock (Lock)
            return _configs.Keys.Where(k => k.Sid == sid).OrderBy(k => k.Mode).Select(k => AreaData.Get(sid).ToKey(k.Mode)).ToList();
    }

    /// <summary>Builds the config rooms of one map side (those not built yet) into <see cref="AllRooms"/>.</summary>
    public static void EnsureLoaded(AreaKey area, int configVersion)
    {
        if (configVersion != GenerationVersions.Current.Config)
            throw new GenerationError($"room configs v{configVersion} aren't in this build (it has v{GenerationVersions.Current.Config})");
        lock (Lock)
        {
            var side = (area.SID, area.Mode);
            if (!_configs.TryGetValue(side, out var configs) || AreaData.Get(area)?.Mode[(int)area.Mode]?.MapData is not { } map) return;
            if (!_built.TryGetValue(side, out var built)) _built[side] = built = new();
            if (built.Count == configs.Count) return;

            var rooms = configs.Skip(built.Count).Select(c => RandoConfig.Build(area,
                map.Get(c.Room) ?? throw new GenerationError($"room config for {area.SID}: no room {c.Room}"), c)).ToList();
            built.AddRange(rooms);
            foreach (StaticNode node in rooms.SelectMany(r => r.Nodes.Values))
                foreach (string level in node.WarpConfig)
                    node.Edges.Add(new StaticEdge
                    {
                        NodeTarget = (built.Find(r => r.Level.Name == level) ?? throw new GenerationError($"room config for {node.ParentRoom.Name}: no warp target {level}")).Nodes["main"],
                        ReqIn = new Impossible(),
                        ReqOut = new Possible(),
                    });
            _allRooms = _built.OrderBy(kv => kv.Key.Sid, StringComparer.Ordinal).ThenBy(kv => kv.Key.Mode).SelectMany(kv => kv.Value).ToArray();
        }
    }

    /// <summary>The hardest requirement a map of this difficulty may ask of the player.</summary>
    public static Difficulty QuotaCeiling(Difficulty difficulty) => difficulty;

    /// <summary>The openings in the edges of a level's solid tiles, by side (Up, Down, Left, Right), top or left first.</summary>
    public static List<Hole> FindHoles(LevelData level)
    {
        int width = level.Bounds.Width / 8, height = level.Bounds.Height / 8;
        string[] rows = Regex.Split(level.Solids ?? "", "\r\n|\n\r|\n|\r");
        bool Air(int x, int y) => y >= rows.Length || x >= rows[y].Length || rows[y][x] is '0' or ' ';

        var holes = new List<Hole>();
        void Scan(ScreenDirection side, int length, Func<int, bool> air)
        {
            for (int i = 0; i < length; i++)
            {
                if (!air(i)) continue;
                int low = i;
                while (i + 1 < length && air(i + 1)) i++;
                holes.Add(new Hole(side, low, i, i == length - 1));
            }
        }
        Scan(ScreenDirection.Up, width, x => Air(x, 0));
        Scan(ScreenDirection.Down, width, x => Air(x, height - 1));
        Scan(ScreenDirection.Left, height, y => Air(0, y));
        Scan(ScreenDirection.Right, height, y => Air(width - 1, y));
        return holes;
    }

    /// <summary>The layout captured when a generated area was baked, or null.</summary>
    public static MapBlueprint BlueprintOf(AreaData area) =>
        area != null && _blueprints.TryGetValue(area, out MapBlueprint blueprint) ? blueprint : null;

    internal static void SetBlueprint(AreaData area, MapBlueprint blueprint) => _blueprints.AddOrUpdate(area, blueprint);

    /// <summary>Null when the blueprint rebuilds with the rooms loaded here under those versions, else why not.</summary>
    public static string CheckBlueprint(MapBlueprint blueprint, GenerationVersions versions)
    {
        try
        {
            RankedMapGenerator.LoadConfigs();
            foreach (AreaKey area in blueprint.Areas()) EnsureLoaded(area, versions.Config);
            blueprint.Rebuild();
            return null;
        }
        catch (GenerationError e)
        {
            return e.Message;
        }
    }

    /// <summary>
    /// Builds the map the settings describe: from their blueprint, or by the seeded walk. Throws
    /// <see cref="GenerationError"/> when the pool can't fill it (<see cref="PoolExhaustedError"/>
    /// when maps were excluded).
    /// </summary>
    public static LinkedMap GenerateMap(RankedSettings settings)
    {
        if (settings.Blueprint != null)
        {
            foreach (AreaKey area in settings.Blueprint.Areas()) EnsureLoaded(area, settings.Versions.Config);
            return settings.Blueprint.Rebuild();
        }
        if (!GenerationVersions.SupportsCode(settings.Versions.Code))
            throw new GenerationError($"this map needs map generator v{settings.Versions.Code}, this build has v{GenerationVersions.Current.Code}");
        foreach (AreaKey area in settings.EnabledMaps) EnsureLoaded(area, settings.Versions.Config);

        var enabled = new HashSet<AreaKey>(settings.EnabledMaps);
        var pool = AllRooms.Where(r => enabled.Contains(r.Area) && settings.Spec?.InChapters(r) != false).ToList();
        int target = settings.Spec?.SingleRoom == true ? 1 : settings.Spec?.FillAvailable == true ? pool.Count : RoomCount(settings.Length);
        var random = new Random(settings.IntSeed);
        var caps = new Capabilities { Dashes = settings.Dashes, PlayerSkill = QuotaCeiling(settings.Difficulty), HasKey = true };

        for (int i = 0; i < Attempts && pool.Count > 0; i++)
            if (Walk(pool, target, caps, settings, random) is { } map)
                return map;

        string why = $"couldn't fill a map of {target} rooms from {pool.Count} rooms in {enabled.Count} maps";
        throw settings.ExcludedMaps is { Length: > 0 } ? new PoolExhaustedError(why) : new GenerationError(why);
    }

    private static bool IsEnd(StaticRoom room) => room.ReqEnd is not Impossible;

    /// <summary>One try at a route; null when it runs into a dead end.</summary>
    private static LinkedMap Walk(List<StaticRoom> pool, int target, Capabilities caps, RankedSettings settings, Random random)
    {
        TestGenerationSpec spec = settings.Spec;
        // Each room is offered as it is or mirrored for the whole try.
        int mirrorChance = spec?.MirrorChance ?? RoomMirror.PoolShare;
        float bigWorth = spec?.MirrorBigWorth ?? RoomMirror.BigWorth;
        var offered = pool.Select(r => random.Next(100) < mirrorChance ? RoomMirror.Shifted(r, RoomMirror.ShiftFor(r, bigWorth)) ?? r : r).ToList();

        var map = new LinkedMap();
        var starts = offered.Where(r => (target == 1 || r.Level.Spawns.Count > 0 && !IsEnd(r) && CanPlace(map, r)) && spec?.StartRoom?.Matches(r) != false).ToList();
        if (starts.Count == 0) return null;
        LinkedRoom room = new LinkedRoom(starts[random.Next(starts.Count)], Vector2.Zero);
        map.AddRoom(room);

        while (map.Rooms.Count < target)
        {
            bool end = map.Rooms.Count == target - 1;
            var options = Options(map, room, offered, caps, end);
            // Filling a chapter ends as soon as no more rooms fit before the finish.
            if (options.Count == 0 && !end && spec?.FillAvailable == true)
                options = Options(map, room, offered, caps, end = true);
            if (options.Count == 0) return null;
            if (spec?.Reorders == true)
            {
                int first = options.Min(o => spec.Priority(o.Room));
                options = options.Where(o => spec.Priority(o.Room) == first).ToList();
            }

            var (exit, next, entry, position) = options[random.Next(options.Count)];
            var placed = new LinkedRoom(next, position);
            map.AddRoom(placed);
            var edge = new LinkedEdge { NodeA = room.Nodes["main"], StaticA = exit, NodeB = placed.Nodes["main"], StaticB = entry };
            edge.NodeA.Edges.Add(edge);
            edge.NodeB.Edges.Add(edge);
            PlaceKeys(map, placed, random, spec);
            room = placed;
            if (end) break;
        }
        if (spec?.SatisfiedBy(map.Rooms) == false) return null;

        if (settings.Strawberries != StrawberryDensity.None)
            foreach (LinkedNode node in map.Rooms.SelectMany(r => r.Nodes.Values))
                foreach (StaticCollectable spot in node.Static.Collectables)
                    if (!node.Collectables.ContainsKey(spot) && random.Next(3) == 0)
                        node.Collectables[spot] = Tuple.Create(LinkedCollectable.Strawberry, spot.AutoBubble);

        // Rooms from one source map share a warp map, so its warps and cutscenes find each other.
        foreach (var group in map.Rooms.GroupBy(r => r.Static.Area))
        {
            var warps = new Dictionary<string, LinkedRoom>();
            foreach (LinkedRoom r in group) warps.TryAdd(r.Static.Level.Name, r);
            foreach (LinkedRoom r in group) r.WarpMap = warps;
        }
        return map;
    }

    /// <summary>
    /// Every way to place a next room against an unused exit of <paramref name="room"/>: a finish
    /// when <paramref name="end"/>, otherwise a room that can be left again.
    /// </summary>
    private static List<(StaticEdge Exit, StaticRoom Room, StaticEdge Entry, Vector2 Position)> Options(
        LinkedMap map, LinkedRoom room, List<StaticRoom> offered, Capabilities caps, bool end)
    {
        var options = new List<(StaticEdge, StaticRoom, StaticEdge, Vector2)>();
        LinkedNode from = room.Nodes["main"];
        foreach (StaticEdge exit in from.Static.Edges)
        {
            if (exit.HoleTarget == null && !exit.CustomWarp || !exit.ReqOut.Able(caps) || from.Edges.Any(e => e.CorrespondingEdge(from) == exit))
                continue;
            foreach (StaticRoom next in offered)
            {
                if (IsEnd(next) != end || end && !next.ReqEnd.Able(caps) || !CanPlace(map, next)) continue;
                StaticNode main = next.Nodes["main"];
                if (exit.CustomWarp)
                {
                    // A warp lands anywhere, so the room goes right of everything placed.
                    var far = new Vector2(map.Rooms.Max(r => r.Bounds.Right) + 64, room.Bounds.Top);
                    if (main.WarpEdge != null && (end || CanLeave(main, main.WarpEdge, caps)) && map.Fits(next, far))
                        options.Add((exit, next, main.WarpEdge, far));
                    continue;
                }
                foreach (StaticEdge entry in main.Edges)
                {
                    if (entry.HoleTarget == null || !entry.ReqIn.Able(caps) || !end && !CanLeave(main, entry, caps)) continue;
                    int offset = exit.HoleTarget.Compatible(entry.HoleTarget);
                    if (offset == int.MinValue) continue;
                    Vector2 position = next.AdjacentPosition(room.Bounds, exit.HoleTarget.Side, offset);
                    if (map.Fits(next, position)) options.Add((exit, next, entry, position));
                }
            }
        }
        return options;
    }

    private static bool CanLeave(StaticNode node, StaticEdge entry, Capabilities caps) =>
        node.Edges.Any(e => e != entry && (e.HoleTarget != null || e.CustomWarp) && e.ReqOut.Able(caps));

    /// <summary>
    /// A room goes in once (mirrored or not), with its warp targets already placed and a free spot
    /// placed before it for each of its keys.
    /// </summary>
    private static bool CanPlace(LinkedMap map, StaticRoom room) =>
        !map.Rooms.Any(r => r.Static.Source == room.Source)
        && room.Nodes.Values.All(n => n.WarpConfig.All(level => map.Rooms.Any(r => r.Static.Area == room.Area && r.Static.Level.Name == level)))
        && FreeSpots(map).Count() >= room.Keyholes;

    private static IEnumerable<(LinkedNode Node, StaticCollectable Spot)> FreeSpots(LinkedMap map) =>
        map.Rooms.SelectMany(r => r.Nodes.Values).SelectMany(n => n.Static.Collectables.Where(s => !n.Collectables.ContainsKey(s)).Select(s => (n, s)));

    /// <summary>Puts a key for each lock of a just placed room on a free spot before it, in a test's key rooms when it can.</summary>
    private static void PlaceKeys(LinkedMap map, LinkedRoom room, Random random, TestGenerationSpec spec)
    {
        for (int k = 0; k < room.Static.Keyholes; k++)
        {
            var spots = FreeSpots(map).Where(s => s.Node.Room != room).ToList();
            if (spec != null && spots.Any(s => spec.IsKeyRoom(s.Node.Room.Static)))
                spots = spots.Where(s => spec.IsKeyRoom(s.Node.Room.Static)).ToList();
            var (node, spot) = spots[random.Next(spots.Count)];
            node.Collectables[spot] = Tuple.Create(LinkedCollectable.Key, spot.AutoBubble);
            node.KeyLockRooms[spot] = room;
            room.UsedKeyholes.Add(k);
        }
    }

    /// <summary>
    /// Makes the levels of a generated map: each room's level at its place, named
    /// "SID/side/level" (with "/n" for a repeat), its items added, and the data the game side reads.
    /// </summary>
    internal static List<LevelData> Bake(LinkedMap map)
    {
        var seen = new Dictionary<string, int>();
        foreach (LinkedRoom room in map.Rooms)
        {
            LevelData level = room.Static.MakeLevelData(room.Position);
            string name = room.Static.Name;
            int repeat = seen.TryGetValue(name, out int n) ? n : 0;
            seen[name] = repeat + 1;
            level.Name = repeat == 0 ? name : $"{name}/{repeat}";

            int id = level.Entities.Concat(level.Triggers).Select(e => e.ID).DefaultIfEmpty(0).Max();
            foreach (LinkedNode node in room.Nodes.Values)
                foreach (var (spot, (kind, autoBubble)) in node.Collectables)
                    level.Entities.Add(new EntityData
                    {
                        ID = ++id,
                        Name = kind == LinkedCollectable.Key ? "key" : "strawberry",
                        Level = level,
                        Position = spot.Position,
                        Values = autoBubble ? new() { ["rankedAutoBubble"] = true } : new(),
                    });
            room.BakedRoom = level;
        }

        foreach (LinkedRoom room in map.Rooms)
        {
            var data = new DynData<LevelData>(room.BakedRoom);
            data.Set("WarpMapping", room.WarpMap?.ToDictionary(kv => kv.Key, kv => kv.Value.BakedRoom.Name));
            foreach (LinkedEdge edge in room.Nodes.Values.SelectMany(n => n.Edges))
            {
                if (edge.NodeA.Room == room && edge.StaticA.CustomWarp)
                    data.Set("CustomWarp", edge.NodeB.Room.BakedRoom.Name);
                else if (edge.NodeB.Room == room && edge.StaticB.HoleTarget is { } hole)
                    data.Set("RankedEntryPoint", (Vector2?)HubGuide.ExitCenter(room.Bounds, hole));
            }
        }
        return map.Rooms.Select(r => r.BakedRoom).ToList();
    }
}
