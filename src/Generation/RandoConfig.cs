using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Serialization;

namespace Celeste.Mod.CelesteRanked.Generation;

/// <summary>
/// Room configs, as YAML: map SID → side (A, B or C) → the rooms the generator may use, in order.
/// <code>
/// Celeste/1-ForsakenCity:
///   A:
///     - Room: a-00
///       Holes: [{Side: Right, Idx: 0, ReqOut: {Difficulty: D2}}]
///       Collectables: [{X: 160, Y: 120}]
///     - Room: a-01
///       Holes: [{Side: Left, Idx: 0}]
///       End: {Difficulty: D3, Dashes: Two}
/// </code>
/// A hole is picked by its side and its index among that side's openings in the room's tiles,
/// top or left first; unlisted openings aren't used. Missing requirements are free.
/// </summary>
public sealed class RandoConfigRoom
{
    public string Room { get; set; }
    public float Worth { get; set; } = 1;
    public bool Hub { get; set; }
    public int Keyholes { get; set; }
    /// <summary>Finishing the map here; rooms without it aren't finishes.</summary>
    public RandoConfigReq End { get; set; }
    /// <summary>The room is left by a custom warp (a cutscene taking the player elsewhere).</summary>
    public RandoConfigReq Warp { get; set; }
    public List<RandoConfigHole> Holes { get; set; } = new();
    public List<RandoConfigCollectable> Collectables { get; set; } = new();
    public List<RandoConfigRectangle> ExtraSpace { get; set; } = new();
    public RandoConfigCoreMode CoreModes { get; set; }
    /// <summary>Flags the room sets; "!flag" clears one.</summary>
    public List<string> Flags { get; set; } = new();
    /// <summary>Levels of the same map the room teleports to.</summary>
    public List<string> Warps { get; set; } = new();
}

public sealed class RandoConfigHole
{
    public ScreenDirection Side { get; set; }
    public int Idx { get; set; }
    public RandoConfigReq ReqIn { get; set; }
    public RandoConfigReq ReqOut { get; set; }
}

public sealed class RandoConfigCollectable
{
    public int X { get; set; }
    public int Y { get; set; }
    public bool Guide { get; set; }
    public bool AutoBubble { get; set; }
}

/// <summary>All of its parts are needed; one entry of Or is enough.</summary>
public sealed class RandoConfigReq
{
    public bool Impossible { get; set; }
    public Difficulty? Difficulty { get; set; }
    public NumDashes? Dashes { get; set; }
    public bool Key { get; set; }
    /// <summary>"flag" needs it set, "!flag" unset.</summary>
    public string Flag { get; set; }
    public List<RandoConfigReq> Or { get; set; }

    internal static Requirement Of(RandoConfigReq req)
    {
        if (req == null) return new Possible();
        if (req.Impossible) return new Impossible();
        var parts = new List<Requirement>();
        if (req.Difficulty is { } d) parts.Add(new SkillRequirement(d));
        if (req.Dashes is { } n) parts.Add(new DashRequirement(n));
        if (req.Key) parts.Add(new KeyRequirement());
        if (req.Flag != null) parts.Add(new FlagRequirement(req.Flag.TrimStart('!'), !req.Flag.StartsWith('!')));
        if (req.Or != null) parts.Add(new Disjunction(req.Or.Select(Of).ToList()));
        return parts.Count switch { 0 => new Possible(), 1 => parts[0], _ => new Conjunction(parts) };
    }
}

internal static class RandoConfig
{
    /// <summary>The rooms of a config text, by map SID and side, in the text's order.</summary>
    public static IEnumerable<(string Sid, AreaMode Mode, List<RandoConfigRoom> Rooms)> Parse(string yaml)
    {
        var doc = new DeserializerBuilder().Build().Deserialize<Dictionary<string, Dictionary<string, List<RandoConfigRoom>>>>(yaml);
        foreach (var (sid, sides) in doc ?? new())
            foreach (var (side, rooms) in sides)
            {
                int mode = "ABC".IndexOf(side);
                if (side.Length != 1 || mode < 0) throw new GenerationError($"room config for {sid}: side '{side}' isn't A, B or C");
                yield return (sid, (AreaMode)mode, rooms ?? new());
            }
    }

    public static StaticRoom Build(AreaKey area, LevelData level, RandoConfigRoom config)
    {
        var room = new StaticRoom
        {
            Area = area,
            Level = level,
            Hub = config.Hub,
            Worth = config.Worth,
            Keyholes = config.Keyholes,
            ReqEnd = config.End == null ? new Impossible() : RandoConfigReq.Of(config.End),
            Holes = RandoLogic.FindHoles(level),
            Collectables = config.Collectables.Select(c => new StaticCollectable { Position = new(c.X, c.Y), Guide = c.Guide, AutoBubble = c.AutoBubble }).ToList(),
            ExtraSpace = config.ExtraSpace,
            CoreModes = config.CoreModes,
        };
        var main = new StaticNode
        {
            Name = "main",
            ParentRoom = room,
            Collectables = new(room.Collectables),
            WarpEdge = level.Spawns.Count > 0 ? new StaticEdge { ReqIn = new Possible(), ReqOut = new Impossible() } : null,
            WarpConfig = config.Warps,
            FlagSetters = config.Flags.Select(f => (f.TrimStart('!'), !f.StartsWith('!'))).ToList(),
        };
        foreach (RandoConfigHole h in config.Holes)
            main.Edges.Add(new StaticEdge
            {
                HoleTarget = room.Holes.Where(x => x.Side == h.Side).ElementAtOrDefault(h.Idx)
                    ?? throw new GenerationError($"room config for {room.Name}: no {h.Side} opening {h.Idx} in its tiles"),
                ReqIn = RandoConfigReq.Of(h.ReqIn),
                ReqOut = RandoConfigReq.Of(h.ReqOut),
            });
        if (config.Warp != null)
            main.Edges.Add(new StaticEdge { CustomWarp = true, ReqIn = new Impossible(), ReqOut = RandoConfigReq.Of(config.Warp) });
        room.Nodes[main.Name] = main;
        return room;
    }
}
