using Celeste;
using Microsoft.Xna.Framework;
using MonoMod.Utils;
using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.CelesteRanked.Generation;

// Annotates each baked room with where the player should be guided: hub rooms
// get the exit toward their successor on the main path, and rooms get targets
// for the keys and flag setters still ahead of them.
// DynData keeps the annotation off the serialized level data.
internal static class HubGuide
{
    internal const string ExitKey = "RankedHubExit";

    // The key and flag-setter targets a room points at, in lock order. The first
    // one the player has not collected yet wins.
    internal const string KeyTargetsKey = "RankedHubKeyTargets";

    internal readonly record struct KeyTarget(EntityID Key, string? Flag, Vector2 Target);

    private sealed record Goal(
        LinkedRoom Room,
        Vector2? Position,
        int LockIndex,
        EntityID Key,
        string? Flag,
        bool Guided = false,
        HashSet<LinkedRoom>? Within = null);

    // Flag setters the guide knows about: the flag they set and how to find the
    // entity that sets it.
    private static readonly Dictionary<string, (string Name, Predicate<EntityData> Match)> FlagSources = new()
    {
        ["towels"]    = ("oshiro_clutter_cleared_0", static e => e.Name == "colorSwitch"   && e.Attr("type") == "Red"),
        ["books"]     = ("oshiro_clutter_cleared_1", static e => e.Name == "colorSwitch"   && e.Attr("type") == "Green"),
        ["boxes"]     = ("oshiro_clutter_cleared_2", static e => e.Name == "colorSwitch"   && e.Attr("type") == "Yellow"),
        ["poweroff"]  = ("disable_lightning",        static e => e.Name == "lightningBlock" && e.Bool("flag") || e.Name == "everest/flagTrigger" && e.Attr("flag") == "disable_lightning"),
        ["sc2020_aridai_metal"] = ("custom_clutter_cleared_objects/clutter/metal", static e => e.Name == "CustomClutterHelper/customClutterSwitch" && e.Attr("type") == "metal"),
    };

    public static void Record(List<LinkedRoom> rooms, RankedSettings settings)
    {
        if (rooms.Count == 0) return;

        LinkedRoom? end = null;
        foreach (LinkedRoom room in rooms)
            if (room.Static.ReqEnd is not Impossible) end = room;
        if (end is null) return;

        // The route is searched from rooms[0]; no guiding is recorded when the end cannot be
        // reached from it.
        List<LinkedRoom>? path = MainPath(rooms[0], end);
        if (path is null) return;

        List<Goal> goals = PlacedKeys(rooms, path, end);
        goals.AddRange(FlagSetters(rooms, path, settings));
        // TargetFor returns the first uncollected target, so lock order makes the earliest-needed
        // goal take priority.
        goals.Sort((a, b) => a.LockIndex.CompareTo(b.LockIndex));

        foreach (LinkedRoom room in rooms)
        {
            if (room.BakedRoom is null || room == end) continue;

            int index = path.IndexOf(room);
            // The end room is skipped and the path ends at it, so a room found on the path always
            // has an index + 1 within range.
            LinkedRoom? next = index >= 0 ? path[index + 1] : null;
            LinkedRoom? previous = index > 0 ? path[index - 1] : null;

            // A room off the main path aims along its own shortest route to the
            // end, and is anchored where that route joins the main path.
            if (index < 0)
            {
                List<LinkedRoom>? own = MainPath(room, end);
                if (own is not null && own.Count > 1)
                {
                    next = own[1];
                    // An off-path room borrows the lock index of its join point, so it drops the
                    // same goals as the path room it joins.
                    index = JoinIndex(room, path, end);
                }
            }
            // A room with no route to the end gets no annotation.
            if (next is null) continue;

            bool hub = room.Static.Hub;
            DynData<LevelData> data = new(room.BakedRoom);
            if (hub && ExitToward(room, next) is { } exit)
                data.Set(ExitKey, exit);

            List<KeyTarget> targets = TargetsFrom(room, index, next, previous, goals, hub);
            if (targets.Count > 0)
                data.Set(KeyTargetsKey, targets);
        }
    }

    // The room's index on the main path, or the index where its own shortest
    // route to the end joins the main path.
    private static int JoinIndex(LinkedRoom room, List<LinkedRoom> path, LinkedRoom end)
    {
        int direct = path.IndexOf(room);
        if (direct >= 0) return direct;

        List<LinkedRoom>? route = MainPath(room, end);
        if (route is null) return -1;
        // The route ends at the end room, which is on the main path, so Find always returns a room
        // here.
        return path.IndexOf(route.Find(path.Contains)!);
    }

    // Targets for the goals still ahead of the room. Per flag, only the nearest
    // setter is kept.
    private static List<KeyTarget> TargetsFrom(LinkedRoom room, int index, LinkedRoom? next, LinkedRoom? previous,
        List<Goal> goals, bool hub)
    {
        // Neighbours can yield the room itself, which must not count toward a junction's three
        // exits.
        HashSet<LinkedRoom> exits = new(Neighbours(room));
        exits.Remove(room);
        bool junction = exits.Count >= 3;

        Dictionary<string, (Goal Goal, int Distance)> setter = new();
        foreach (Goal goal in goals)
        {
            if (goal.Flag is null || goal.LockIndex < index) continue; // cleared before the player can be here
            int d = goal.Room == room ? 0 :
                MainPath(room, goal.Room, goal.Within) is { } p ? p.Count : int.MaxValue;
            // A strict less-than keeps the earlier goal in lock order on a tie; unreachable
            // setters only win when no other setter of that flag exists.
            if (!setter.TryGetValue(goal.Flag, out var have) || d < have.Distance) setter[goal.Flag] = (goal, d);
        }

        List<KeyTarget> targets = new();
        foreach (Goal goal in goals)
        {
            if (goal.LockIndex < index) continue; // already have it

            // The first loop applied the same filter to the same goals, so every flag reaching
            // this line already has an entry.
            if (goal.Flag is not null && setter[goal.Flag].Goal != goal) continue; // a closer setter clears this one

            // In its own room a goal is aimed at directly (in a hub, or when it is
            // guided); elsewhere the aim is the exit toward it, in a hub or at a
            // junction whose route leaves the main path.
            Vector2? aim;
            // A goal in this room that is neither in a hub nor guided gets no aim and is left out
            // of the targets.
            if (goal.Room == room) aim = hub || goal.Guided ? goal.Position : null;
            else if (MainPath(room, goal.Room, goal.Within) is { } route && route.Count > 1
                && (hub || junction && route[1] != next && route[1] != previous))
                aim = ExitToward(room, route[1]);
            else aim = null;
            if (aim is { } target)
                targets.Add(new KeyTarget(goal.Key, goal.Flag, target));
        }
        return targets;
    }

    // Goals for the entities that set a known flag.
    private static List<Goal> FlagSetters(List<LinkedRoom> rooms, List<LinkedRoom> path, RankedSettings settings)
    {
        List<(LinkedRoom Room, string Flag)> clears = new();
        foreach (LinkedRoom room in rooms)
        {
            if (room.BakedRoom is null) continue;
            foreach (LinkedNode node in room.Nodes.Values)
                foreach (var (flag, apply) in node.Static.FlagSetters)
                    if (apply) clears.Add((room, flag));
        }

        List<Goal> goals = new();
        HashSet<string> done = new();
        foreach ((LinkedRoom room, string flag) in clears)
        {
            // Only known flags, and each flag once.
            if (!FlagSources.TryGetValue(flag, out var source) || !done.Add(flag)) continue;

            int lock_ = FlagLockIndex(flag, path, clears, settings, out HashSet<LinkedRoom> reached);
            // A flag the path can be followed without needs no guiding.
            if (lock_ < 0) continue;

            // Every setter of the flag in the reachable region becomes a goal,
            // not just the nearest.
            foreach ((LinkedRoom setter, string f) in clears)
            {
                if (f != flag || !reached.Contains(setter)) continue;
                EntityData? e = setter.BakedRoom!.Entities.Find(source.Match);
                // A setter whose entity is not found still becomes a goal with no position, so
                // only an exit toward it can be aimed at.
                goals.Add(new(setter, e is null ? null : setter.BakedRoom.Position + e.Position, lock_, default, source.Name, false, reached));
            }
        }
        return goals;
    }

    // The main-path index after which the path cannot be followed with the
    // flag unset, or -1 if it can be followed to the end.
    private static int FlagLockIndex(string flag, List<LinkedRoom> path, List<(LinkedRoom Room, string Flag)> setters,
        RankedSettings settings, out HashSet<LinkedRoom> reached)
    {
        Dictionary<string, FlagState> states = new();
        foreach ((_, string set) in setters) states[set] = FlagState.Both;
        states[flag] = FlagState.Unset;

        // Every key counts as held and every other flag as either state, so only this flag can
        // block progress.
        Capabilities caps = new()
        {
            Dashes = settings.Dashes,
            PlayerSkill = RandoLogic.QuotaCeiling(settings.Difficulty),
            HasKey = true,
            Flags = states,
        };

        // Rooms reachable from the start without the flag.
        LinkedNodeSet spine = LinkedNodeSet.Closure(path[0].Nodes["main"], caps, null, false, 9999);
        reached = new();
        foreach (LinkedNode node in spine.Nodes) reached.Add(node.Room);
        // If path[i + 1] is the first room not reached, the flag is needed after index i. For path
        // A, B, C with only C unreached, this returns 1.
        for (int i = 0; i + 1 < path.Count; i++)
            if (!reached.Contains(path[i + 1])) return i;
        return -1;
    }

    // Keys placed in baked rooms, each locked at the main-path index where the
    // room it opens joins the path.
    private static List<Goal> PlacedKeys(List<LinkedRoom> rooms, List<LinkedRoom> path, LinkedRoom end)
    {
        List<Goal> goals = new();
        foreach (LinkedRoom room in rooms)
        {
            if (room.BakedRoom is null) continue;
            foreach (LinkedNode node in room.Nodes.Values)
                foreach (KeyValuePair<StaticCollectable, LinkedRoom> kv in node.KeyLockRooms)
                {
                    // The key entity is matched by position, since only the collectable's position
                    // is known here.
                    EntityData? e = room.BakedRoom.Entities.Find(e => e.Name == "key" && e.Position == kv.Key.Position);
                    if (e is not null)
                        goals.Add(new Goal(room, room.BakedRoom.Position + e.Position,
                            JoinIndex(kv.Value, path, end), new EntityID(room.BakedRoom.Name, e.ID), null, kv.Key.Guide));
                }
        }
        return goals;
    }

    internal static IEnumerable<LinkedRoom> Neighbours(LinkedRoom room)
    {
        foreach (LinkedNode node in room.Nodes.Values)
        {
            foreach (LinkedEdge edge in node.Edges)
                yield return edge.OtherNode(node).Room;
            // Static edges to another room follow the warp map, so rooms joined by warps count as
            // neighbours.
            foreach (StaticEdge edge in node.Static.Edges)
                if (edge.NodeTarget is not null && edge.NodeTarget.ParentRoom != room.Static
                    && room.WarpMap.TryGetValue(edge.NodeTarget.ParentRoom.Level.Name, out LinkedRoom? target))
                    yield return target;
        }
    }

    // Shortest path through the seed's own graph, optionally kept within a set
    // of rooms.
    private static List<LinkedRoom>? MainPath(LinkedRoom start, LinkedRoom end, HashSet<LinkedRoom>? within = null)
    {
        Dictionary<LinkedRoom, LinkedRoom?> prev = new() { [start] = null };
        Queue<LinkedRoom> queue = new();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            LinkedRoom room = queue.Dequeue();
            // Breadth-first order means the first visit to the end is along a shortest route.
            if (room == end) break;
            foreach (LinkedRoom next in Neighbours(room))
                if (next != room && !prev.ContainsKey(next) && (within is null || within.Contains(next)))
                {
                    prev[next] = room;
                    queue.Enqueue(next);
                }
        }
        if (!prev.ContainsKey(end)) return null;

        List<LinkedRoom> path = new();
        // Walks back from the end through prev; the start's null entry stops the walk.
        for (LinkedRoom? at = end; at is not null; at = prev[at]) path.Add(at);
        path.Reverse();
        return path;
    }

    private static Vector2? ExitToward(LinkedRoom room, LinkedRoom next)
    {
        foreach (LinkedNode node in room.Nodes.Values)
            foreach (LinkedEdge edge in node.Edges)
            {
                if (edge.OtherNode(node).Room != next) continue;
                // Both sides' holes are needed so the aim can be narrowed to the part open on
                // both.
                Hole? here = edge.CorrespondingEdge(node).HoleTarget;
                Hole? there = edge.OtherEdge(node).HoleTarget;
                if (here is not null && there is not null)
                    return ExitCenter(room.Bounds, OpenPart(here, there));
            }
        return null;
    }

    /// <summary>
    /// Where the hub should point the player, or null to point nowhere.
    /// </summary>
    public static Vector2? TargetFor(LevelData? level, Session session)
    {
        if (level is null) return null;
        DynData<LevelData> room = new(level);

        // The first key or flag setter not yet collected, then the exit.
        if (room.Get<List<KeyTarget>>(KeyTargetsKey) is { } targets)
            foreach ((EntityID key, string? flag, Vector2 target) in targets)
                if (flag is not null ? !session.GetFlag(flag) : !session.DoNotLoad.Contains(key))
                    return target;

        // Reached once every target is collected or the room has none; null when no exit was
        // recorded.
        return room.Get<Vector2?>(ExitKey);
    }

    private static Hole OpenPart(Hole hole, Hole hole2)
    {
        // A hole no larger than the other side's is used whole.
        if (hole.Size <= hole2.Size) return hole;
        int compatible = hole.Compatible(hole2);
        // If the holes cannot be aligned, or their shifted overlap is empty, the whole hole is
        // used.
        if (compatible == int.MinValue) return hole;

        // Overlap of this hole with the other, shifted by the offset Compatible returns. Bounds
        // 0..7 against 2..4 at offset 0 give 2..4.
        int low = System.Math.Max(hole.LowBound, hole2.LowBound + compatible);
        int high = System.Math.Min(hole.HighBound, hole2.HighBound + compatible);
        return low <= high ? new Hole(hole.Side, low, high, false) : hole;
    }

    // Middle of the hole: the side's starting corner, moved along the side by
    // (LowBound + Size/2) tiles of 8px.
    internal static Vector2 ExitCenter(Rectangle bounds, Hole hole) =>
        hole.Side switch
        {
            ScreenDirection.Up or ScreenDirection.Left => new Vector2(bounds.Left, bounds.Top),
            ScreenDirection.Down => new Vector2(bounds.Left, bounds.Bottom),
            _ => new Vector2(bounds.Right, bounds.Top),
        }
        + hole.AlongDir.Unit() * (hole.LowBound * 8 + hole.Size * 4);
}
