using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.CelesteRanked.Generation;

/// <summary>
/// Identifies a specific room in the randomizer's static graph: its level plus its
/// index among same-named rooms of that level.
/// </summary>
public sealed record TestRoom(string Sid, AreaMode Mode, string Level, int Copy)
{
    /// <summary>True when <paramref name="room"/> is this level's copy of the room.</summary>
    public bool Matches(StaticRoom room)
    {
        // Both the area/level check and the AllRooms index lookup use Source, not the room passed
        // in.
        room = room.Source;

        if (room.Area.SID != Sid || room.Area.Mode != Mode || room.Level.Name != Level)
            return false;

        // Copy is the position among same-SID, same-mode, same-level rooms in AllRooms order, so
        // the second such room is Copy 1. A room missing from AllRooms gives -1, which a
        // non-negative Copy never matches.
        return RandoLogic.AllRooms
            .Where(r => r.Area.SID == Sid && r.Area.Mode == Mode && r.Level.Name == Level)
            .ToList()
            .IndexOf(room) == Copy;
    }

    /// <summary>
    /// Mode 0, 1 and 2 print as A, B and C. Copy 0 is left out of the text.
    /// </summary>
    public override string ToString() => $"{Sid} {(char)('A' + (int)Mode)} {Level}" + (Copy > 0 ? $" (copy {Copy})" : "");
}

/// <summary>
/// What the generator applies when building a test level.
/// </summary>
public sealed class TestGenerationSpec
{
    public TestRoom StartRoom;

    public bool SingleRoom;

    public bool FillAvailable;

    /// <summary>Rooms that must appear in the level.</summary>
    public List<TestRoom> ForcedRooms = new();

    /// <summary>
    /// Rooms that must appear in the level with a key placed in them.
    /// </summary>
    public List<TestRoom> KeyRooms = new();

    /// <summary>
    /// Chapters the level is restricted to; empty allows every chapter.
    /// </summary>
    public List<AreaKey> Maps = new();

    public int MirrorChance;

    public float MirrorBigWorth = 3f;

    public int MirrorShare = 100;

    public bool MirrorsAlongside;

    public int? CoreSubtiersBelow;

    public int FloorShift;

    /// <summary>True when the room is one of the forced rooms.</summary>
    public bool IsForced(StaticRoom room) => ForcedRooms.Any(r => r.Matches(room));

    /// <summary>True when the room is one of the key rooms.</summary>
    public bool IsKeyRoom(StaticRoom room) => KeyRooms.Any(r => r.Matches(room));

    /// <summary>
    /// True when forced rooms or key rooms are requested.
    /// </summary>
    public bool Reorders => ForcedRooms.Count > 0 || KeyRooms.Count > 0;

    /// <summary>
    /// True when the room lies in one of the chapters (or none are set), or is a forced
    /// room, a key room or the start room.
    /// </summary>
    public bool InChapters(StaticRoom room)
        => (Maps.Count == 0 || Maps.Any(k => k.ID == room.Area.ID && k.Mode == room.Area.Mode)) ||
           IsForced(room) || IsKeyRoom(room) || StartRoom?.Matches(room) == true;

    /// <summary>Walk order for a room: forced and key rooms first, then keyhole rooms when key rooms are asked for, then the rest.</summary>
    public int Priority(StaticRoom room) => IsForced(room) || IsKeyRoom(room) ? 0 : KeyRooms.Count > 0 && room.HasKeyhole ? 1 : 2;

    /// <summary>True when the placed rooms contain every forced room and every key room with a key in it.</summary>
    public bool SatisfiedBy(IEnumerable<LinkedRoom> placed)
    {
        // Materialised once, since the input is scanned for every forced room and every key room.
        var list = placed.ToList();

        foreach (var forced in ForcedRooms)
            if (!list.Any(r => forced.Matches(r.Static)))
                return false;

        // A key room counts only if a matching placed room has a Key collectable in one of its
        // nodes. An empty KeyRooms list always passes.
        return KeyRooms.All(keyRoom => list.Any(r => keyRoom.Matches(r.Static) &&
            r.Nodes.Values.Any(n => n.Collectables.Values.Any(c => c.Item1 == LinkedCollectable.Key))));
    }
}
