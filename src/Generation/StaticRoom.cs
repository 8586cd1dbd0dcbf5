using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using MonoMod.Utils;

namespace Celeste.Mod.CelesteRanked.Generation;

/// <summary>
/// A room from a map's config: its level, where it can be entered and left, and what it needs.
/// The generator places these (or their mirrored copies) into a <see cref="LinkedMap"/>.
/// </summary>
public sealed class StaticRoom
{
    public AreaKey Area;
    public LevelData Level;
    /// <summary>The room this one is a mirrored copy of, or null for a room from the configs.</summary>
    public StaticRoom MirrorOf { get; set; }
    /// <summary>The room from the configs this one was made from; itself for those rooms.</summary>
    public StaticRoom Source => MirrorOf ?? this;
    /// <summary>"SID/A/level"; baked rooms are named after it.</summary>
    public string Name => $"{Area.SID}/{"ABC"[(int)Area.Mode]}/{Level.Name}";
    public bool Hub;
    public float Worth;
    /// <summary>Lock blocks in the room; each needs a key placed in an earlier room.</summary>
    public int Keyholes;
    public bool HasKeyhole => Keyholes > 0;
    /// <summary>What finishing the map in this room needs; Impossible for rooms with no finish.</summary>
    public Requirement ReqEnd;
    public Dictionary<string, StaticNode> Nodes = new();
    public List<Hole> Holes = new();
    public List<StaticCollectable> Collectables = new();
    /// <summary>Space the room needs outside its bounds, relative to its top-left corner.</summary>
    public List<RandoConfigRectangle> ExtraSpace = new();
    public RandoConfigCoreMode CoreModes;

    /// <summary>
    /// Deep copy. <paramref name="clones"/> maps originals to their copies, so parts the room shares
    /// (a hole that is also an edge's target) stay shared; an object mapped to itself isn't copied.
    /// </summary>
    public StaticRoom Copy(Dictionary<object, object> clones)
    {
        StaticRoom room = Cloned(clones, this);
        room.Level = Cloned(clones, Level);
        room.Holes = Holes.Select(h => Cloned(clones, h)).ToList();
        room.Collectables = Collectables.Select(c => Cloned(clones, c)).ToList();
        room.ExtraSpace = ExtraSpace.Select(r => Cloned(clones, r)).ToList();
        room.Nodes = Nodes.ToDictionary(kv => kv.Key, kv =>
        {
            StaticNode node = Cloned(clones, kv.Value);
            node.ParentRoom = room;
            node.Edges = kv.Value.Edges.Select(e => CopyEdge(clones, e)).ToList();
            node.Collectables = kv.Value.Collectables.Select(c => Cloned(clones, c)).ToList();
            node.WarpEdge = CopyEdge(clones, kv.Value.WarpEdge);
            return node;
        });
        return room;
    }

    private static StaticEdge CopyEdge(Dictionary<object, object> clones, StaticEdge edge)
    {
        StaticEdge copy = Cloned(clones, edge);
        if (copy != null) copy.HoleTarget = Cloned(clones, edge.HoleTarget);
        return copy;
    }

    private static T Cloned<T>(Dictionary<object, object> clones, T o) where T : class
    {
        if (o == null) return null;
        if (!clones.TryGetValue(o, out object copy)) clones[o] = copy = RandoLogic.ShallowCopy(o);
        return (T)copy;
    }

    /// <summary>
    /// A fresh copy of the room's level with its top-left corner at <paramref name="offset"/>;
    /// mirrored for a mirrored room.
    /// </summary>
    public LevelData MakeLevelData(Vector2 offset)
    {
        LevelData level = RandoLogic.ShallowCopy(Level);
        Vector2 shift = offset - Level.Position;
        level.Bounds = new Rectangle((int)offset.X, (int)offset.Y, Level.Bounds.Width, Level.Bounds.Height);
        level.Spawns = Level.Spawns.Select(s => s + shift).ToList();
        level.Entities = Level.Entities.Select(e => CopyEntity(e, level)).ToList();
        level.Triggers = Level.Triggers.Select(e => CopyEntity(e, level)).ToList();
        level.FgDecals = new List<DecalData>(Level.FgDecals);
        level.BgDecals = new List<DecalData>(Level.BgDecals);
        if (CoreModes != null) new DynData<LevelData>(level).Set("coreModes", CoreModes);
        return MirrorOf != null ? RoomMirror.MirrorLevel(level) : level;
    }

    private static EntityData CopyEntity(EntityData e, LevelData level)
    {
        EntityData copy = RandoLogic.ShallowCopy(e);
        copy.Level = level;
        copy.Nodes = (Vector2[])e.Nodes?.Clone();
        copy.Values = e.Values == null ? null : new Dictionary<string, object>(e.Values);
        return copy;
    }

    /// <summary>
    /// Where this room goes to sit against <paramref name="other"/> on its <paramref name="side"/>,
    /// shifted along that side by <paramref name="offset"/> tiles (see <see cref="Hole.Compatible"/>).
    /// </summary>
    public Vector2 AdjacentPosition(Rectangle other, ScreenDirection side, int offset)
    {
        int along = offset * 8;
        return side switch
        {
            ScreenDirection.Up => new Vector2(other.Left + along, other.Top - Level.Bounds.Height),
            ScreenDirection.Down => new Vector2(other.Left + along, other.Bottom),
            ScreenDirection.Left => new Vector2(other.Left - Level.Bounds.Width, other.Top + along),
            _ => new Vector2(other.Right, other.Top + along),
        };
    }
}

/// <summary>A place in a room the player can stand in; every room has "main".</summary>
public sealed class StaticNode
{
    public string Name;
    public StaticRoom ParentRoom;
    public List<StaticEdge> Edges = new();
    /// <summary>Spots reachable from this node; blueprints store items by their index here.</summary>
    public List<StaticCollectable> Collectables = new();
    /// <summary>How a warp into the room arrives here (at a spawn); null if the room can't be warped into.</summary>
    public StaticEdge WarpEdge;
    /// <summary>Levels of the same map the room's cutscenes or triggers teleport to.</summary>
    public List<string> WarpConfig = new();
    /// <summary>Flags set (true) or cleared (false) from this node.</summary>
    public List<(string Flag, bool Apply)> FlagSetters = new();
}

/// <summary>
/// A way out of (ReqOut) and into (ReqIn) a node: through a hole in the room's edge, by a custom
/// warp to another room, or to another node.
/// </summary>
public class StaticEdge
{
    public Hole HoleTarget;
    public bool CustomWarp;
    public StaticNode NodeTarget;
    public Requirement ReqIn;
    public Requirement ReqOut;
}

/// <summary>The far node's side of another edge; requirement shifts skip it.</summary>
public sealed class StaticEdgeReversed : StaticEdge
{
}

/// <summary>A spot for a strawberry or key, relative to the room's top-left corner.</summary>
public sealed class StaticCollectable
{
    public Vector2 Position;
    /// <summary>The hub guide aims straight at a key here.</summary>
    public bool Guide;
    /// <summary>Picking up an item here bubbles the player back.</summary>
    public bool AutoBubble;
}

/// <summary>
/// An opening in a room's edge, in tiles along that edge from its top or left end. An open end
/// runs on past the room's corner, so it can meet a hole of another size.
/// </summary>
public sealed class Hole(ScreenDirection side, int low, int high, bool highOpen)
{
    public ScreenDirection Side = side;
    public int LowBound = low;
    public int HighBound = high;
    public bool HighOpen = highOpen;
    public bool? LowOpenOverride;
    public int? Launch;

    public bool LowOpen => LowOpenOverride ?? LowBound == 0;
    public int Size => HighBound - LowBound + 1;
    public ScreenDirection AlongDir => Side is ScreenDirection.Up or ScreenDirection.Down ? ScreenDirection.Right : ScreenDirection.Down;

    /// <summary>
    /// How many tiles along the edge the other room is shifted when <paramref name="other"/> (on the
    /// facing side) meets this hole: its tile i sits at this room's tile i + offset.
    /// int.MinValue when the two can't meet.
    /// </summary>
    public int Compatible(Hole other)
    {
        if (other.Side != Side.Opposite()) return int.MinValue;
        if (Size == other.Size || HighOpen && other.HighOpen) return LowBound - other.LowBound;
        if (LowOpen && other.LowOpen) return HighBound - other.HighBound;
        return int.MinValue;
    }

    public override string ToString() => $"{Side} {LowBound}..{HighBound}" + (LowOpen ? " open low" : "") + (HighOpen ? " open high" : "");
}

/// <summary>A rectangle in pixels, relative to the room's top-left corner.</summary>
public sealed class RandoConfigRectangle
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

/// <summary>The core mode a room is played in (All), or by the side it is entered from.</summary>
public sealed class RandoConfigCoreMode
{
    public Session.CoreModes? All { get; set; }
    public Session.CoreModes? Left { get; set; }
    public Session.CoreModes? Right { get; set; }
    public Session.CoreModes? Up { get; set; }
    public Session.CoreModes? Down { get; set; }
}
