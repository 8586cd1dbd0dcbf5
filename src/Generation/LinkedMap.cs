using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteRanked.Generation;

/// <summary>A generated map: placed rooms, in route order from the start to the finish.</summary>
public sealed class LinkedMap
{
    public readonly List<LinkedRoom> Rooms = new();

    public void AddRoom(LinkedRoom room) => Rooms.Add(room);

    /// <summary>True when <paramref name="room"/> at <paramref name="position"/> overlaps no placed room.</summary>
    internal bool Fits(StaticRoom room, Vector2 position)
    {
        var space = LinkedRoom.Space(room, position).ToList();
        return !Rooms.Any(r => LinkedRoom.Space(r.Static, r.Position).Any(a => space.Any(a.Intersects)));
    }
}

/// <summary>A room placed in a generated map.</summary>
public sealed class LinkedRoom
{
    public LinkedRoom(StaticRoom room, Vector2 position)
    {
        Static = room;
        Position = position;
        Bounds = new Rectangle((int)position.X, (int)position.Y, room.Level.Bounds.Width, room.Level.Bounds.Height);
        foreach (StaticNode node in room.Nodes.Values)
            Nodes[node.Name] = new LinkedNode { Static = node, Room = this };
    }

    public StaticRoom Static { get; }
    public Vector2 Position { get; }
    public Rectangle Bounds { get; }
    public bool IsBacktrack { get; set; }
    public HashSet<int> UsedKeyholes { get; } = new();
    /// <summary>The placed rooms of this room's source map by level name, shared by all of them.</summary>
    public Dictionary<string, LinkedRoom> WarpMap { get; set; }
    public Dictionary<string, LinkedNode> Nodes { get; } = new();
    /// <summary>The level made for this room when the map was baked.</summary>
    public LevelData BakedRoom { get; set; }

    internal static IEnumerable<Rectangle> Space(StaticRoom room, Vector2 position)
    {
        yield return new Rectangle((int)position.X, (int)position.Y, room.Level.Bounds.Width, room.Level.Bounds.Height);
        foreach (RandoConfigRectangle r in room.ExtraSpace)
            yield return new Rectangle((int)position.X + r.X, (int)position.Y + r.Y, r.Width, r.Height);
    }
}

public sealed class LinkedNode
{
    public StaticNode Static { get; init; }
    public LinkedRoom Room { get; init; }
    public List<LinkedEdge> Edges { get; } = new();
    /// <summary>Items placed on this node's spots: what, and whether picking it up bubbles the player back.</summary>
    public Dictionary<StaticCollectable, Tuple<LinkedCollectable, bool>> Collectables { get; } = new();
    /// <summary>For a key spot, the room whose lock the key opens.</summary>
    public Dictionary<StaticCollectable, LinkedRoom> KeyLockRooms { get; } = new();
}

/// <summary>A link between two placed nodes; A is the side it was left from.</summary>
public sealed class LinkedEdge
{
    public LinkedNode NodeA { get; init; }
    public LinkedNode NodeB { get; init; }
    public StaticEdge StaticA { get; init; }
    public StaticEdge StaticB { get; init; }

    public LinkedNode OtherNode(LinkedNode node) => node == NodeA ? NodeB : NodeA;
    public StaticEdge CorrespondingEdge(LinkedNode node) => node == NodeA ? StaticA : StaticB;
    public StaticEdge OtherEdge(LinkedNode node) => node == NodeA ? StaticB : StaticA;
}

/// <summary>The nodes of a generated map that can be reached from one node.</summary>
public sealed class LinkedNodeSet
{
    public HashSet<LinkedNode> Nodes { get; } = new();

    /// <summary>
    /// Every node reachable from <paramref name="start"/> with <paramref name="caps"/>; with
    /// <paramref name="capsBack"/>, only through moves that can also be made back with it.
    /// <paramref name="internalOnly"/> keeps to the start's room. Stops after <paramref name="limit"/> nodes.
    /// </summary>
    public static LinkedNodeSet Closure(LinkedNode start, Capabilities caps, Capabilities capsBack, bool internalOnly, int limit)
    {
        var set = new LinkedNodeSet();
        var queue = new Queue<LinkedNode>();
        set.Nodes.Add(start);
        queue.Enqueue(start);
        while (queue.Count > 0 && set.Nodes.Count < limit)
        {
            LinkedNode node = queue.Dequeue();
            foreach (LinkedNode next in Steps(node, caps, capsBack, internalOnly))
                if (set.Nodes.Add(next)) queue.Enqueue(next);
        }
        return set;
    }

    private static IEnumerable<LinkedNode> Steps(LinkedNode node, Capabilities caps, Capabilities back, bool internalOnly)
    {
        // Rooms have only their main node, so there is nothing inside a room to step to.
        if (internalOnly) yield break;
        foreach (LinkedEdge edge in node.Edges)
            if (Crosses(edge.CorrespondingEdge(node), edge.OtherEdge(node), caps, back))
                yield return edge.OtherNode(node);

        // Static edges to another node lead to a room of the same source map, found by its level name.
        foreach (StaticEdge edge in node.Static.Edges)
            if (edge.NodeTarget != null && edge.ReqOut.Able(caps) && (back == null || edge.ReqIn.Able(back))
                && node.Room.WarpMap != null && node.Room.WarpMap.TryGetValue(edge.NodeTarget.ParentRoom.Level.Name, out LinkedRoom target))
                yield return target.Nodes[edge.NodeTarget.Name];
    }

    private static bool Crosses(StaticEdge from, StaticEdge to, Capabilities caps, Capabilities back) =>
        from.ReqOut.Able(caps) && to.ReqIn.Able(caps) && (back == null || to.ReqOut.Able(back) && from.ReqIn.Able(back));
}
