/*
 * Turns a finished set of placed linked rooms into a compact record built on indices, and then
 * back into rooms. Capture walks the placed rooms once and gives each room, link and warp group a
 * list index, so a shared object is stored once and referred to by number. ToBytes and FromBytes
 * write and read that record in one fixed field order, behind a leading format byte. Rebuild looks
 * each room up again among the loaded room configs and checks its level data hash against the
 * saved one. It then recreates the rooms, warp maps, edges and collectables from the indices, and
 * throws BlueprintMismatch when any index, node or hash no longer lines up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Celeste;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteRanked.Generation;

// The whole result, saved as bytes
public sealed class MapBlueprint
{
    /// <summary>
    /// ToBytes writes this first and FromBytes compares it exactly, throwing before it reads
    /// anything else on any other value, so a change to the byte layout needs a new value here.
    /// </summary>
    private const byte Format = 1;

    // which rooms are used, at what spot, whats open and so on
    public int BakeSeed;
    /// <summary>
    /// CelesteRanked version at capture time, used only in error messages so a mismatch can name
    /// both versions.
    /// </summary>
    public string RankedVersion = "";
    /// <summary>
    /// Keyed by map SID and filled for every SID the rooms use. If a room's SID is missing here,
    /// ToBytes writes an empty name and version for it.
    /// </summary>
    public Dictionary<string, (string Name, string Version)> Sources = new();
    /// <summary>
    /// A room's position in this list is its room index, which Link, Item.LockRoom and WarpGroups
    /// entries all use, so the order must stay the same through Capture, the bytes and Rebuild.
    /// </summary>
    public List<Room> Rooms = new();
    /// <summary>
    /// Each entry is one edge stored once, even though the nodes at both of its ends list its index
    /// in Node.Links.
    /// </summary>
    public List<Link> Links = new();
    /// <summary>
    /// One list of warp key and room index pairs for each distinct warp map; Room.WarpGroup points
    /// into this list and uses -1 for none.
    /// </summary>
    public List<List<(string Key, int Room)>> WarpGroups = new();

    public static MapBlueprint Capture(IEnumerable<LinkedRoom> placed, int bakeSeed)
    {
        // Turned into a list once, so every later index refers to this one order of placed.
        var rooms = placed.ToList();
        var roomIndex = new Dictionary<LinkedRoom, int>();
        for (int i = 0; i < rooms.Count; i++) roomIndex[rooms[i]] = i;

        var bp = new MapBlueprint { BakeSeed = bakeSeed, RankedVersion = RankedVersionNow() };

        // every mod the rooms come from, with their versions
        foreach (var sid in rooms.Select(r => r.Static.Area.SID).Distinct())
            bp.Sources[sid] = SourceOf(sid);

        // links and warp groups are shared, each gets an index the first time its seen
        var links = new Dictionary<LinkedEdge, int>();
        // Keyed by the warp dictionary object itself, since Dictionary doesn't override equality,
        // so only rooms holding the same instance share a group.
        var warpGroups = new Dictionary<Dictionary<string, LinkedRoom>, int>();
        foreach (var r in rooms)
        {
            var room = new Room
            {
                Sid = r.Static.Area.SID,
                Mode = r.Static.Area.Mode,
                Level = r.Static.Level.Name,
                Copy = CopyIndex(r.Static.Source),
                X = r.Bounds.X,
                Y = r.Bounds.Y,
                Backtrack = r.IsBacktrack,
                Mirrored = r.Static.MirrorOf != null,
                Fingerprint = Fingerprint(r.Static),
                MapFingerprint = MapFingerprint(r.Static),
                UsedKeyholes = r.UsedKeyholes.OrderBy(k => k).ToList(),
            };

            if (r.WarpMap != null)
            {
                // The first room that reaches a given warp map creates its group; e.g. if rooms 2
                // and 5 share the first map seen, both get id 0.
                if (!warpGroups.TryGetValue(r.WarpMap, out var id))
                {
                    id = bp.WarpGroups.Count;
                    warpGroups[r.WarpMap] = id;
                    // roomIndex throws KeyNotFoundException if the warp map names a room that
                    // isn't among placed.
                    bp.WarpGroups.Add(r.WarpMap.Select(kv => (kv.Key, Room: roomIndex[kv.Value])).ToList());
                }
                room.WarpGroup = id;
            }

            foreach (var node in r.Nodes.Values)
            {
                // nodes with nothing to restore are skipped
                if (node.Edges.Count == 0 && node.Collectables.Count == 0) continue;
                var n = new Node { Name = node.Static.Name };

                foreach (var edge in node.Edges)
                {
                    // An edge is reached from both of its end nodes, so the second visit finds the
                    // id and only adds the reference.
                    if (!links.TryGetValue(edge, out int id))
                    {
                        id = bp.Links.Count;
                        links[edge] = id;
                        bp.Links.Add(new Link
                        {
                            RoomA = roomIndex[edge.NodeA.Room],
                            NodeA = edge.NodeA.Static.Name,
                            EdgeA = EdgeIndex(edge.NodeA, edge.StaticA),
                            RoomB = roomIndex[edge.NodeB.Room],
                            NodeB = edge.NodeB.Static.Name,
                            EdgeB = EdgeIndex(edge.NodeB, edge.StaticB),
                        });
                    }
                    n.Links.Add(id);
                }

                foreach (var (spot, info) in node.Collectables)
                {
                    // Stored as a position in the static node's spot list, so Rebuild needs that
                    // list in the same order.
                    int spotIndex = node.Static.Collectables.IndexOf(spot);
                    if (spotIndex < 0) throw new GenerationError($"blueprint: {r.Static.Name} collectable isn't one of its node's spots");
                    // LockRoom -1 means this spot has no key lock room.
                    n.Items.Add(new Item
                    {
                        Spot = spotIndex,
                        Kind = info.Item1,
                        AutoBubble = info.Item2,
                        LockRoom = node.KeyLockRooms.TryGetValue(spot, out var lockRoom) ? roomIndex[lockRoom] : -1,
                    });
                }
                room.Nodes.Add(n);
            }
            bp.Rooms.Add(room);
        }
        return bp;
    }

    /// <summary>
    /// Returns the edge's position in the node's static edge list. A missing edge gives -1 unless
    /// it has a hole target, in which case it throws; MakeEdge reads -1 on side B as that node's
    /// warp edge.
    /// </summary>
    private static int EdgeIndex(LinkedNode node, StaticEdge edge)
    {
        int index = node.Static.Edges.IndexOf(edge);
        if (index < 0 && edge.HoleTarget != null) throw new GenerationError($"blueprint: {node.Room.Static.Name} hole edge isnt in its node");
        return index;
    }

    // 0 = first matching room in AllRooms
    private static int CopyIndex(StaticRoom room) =>
        RandoLogic.AllRooms
            .Where(r => r.Area.SID == room.Area.SID && r.Area.Mode == room.Area.Mode && r.Level.Name == room.Level.Name)
            .ToList().IndexOf(room);

    /// <summary>
    /// Reverses CopyIndex by counting matches in AllRooms order. i++ only runs once the other three
    /// tests pass, so only matching rooms count; e.g. Copy 1 skips the first match and returns the
    /// second. Returns null when there are too few matches.
    /// </summary>
    private static StaticRoom FindStatic(Room room)
    {
        int i = 0;
        foreach (var r in RandoLogic.AllRooms)
            if (r.Area.SID == room.Sid && r.Area.Mode == room.Mode && r.Level.Name == room.Level && i++ == room.Copy) return r;
        return null;
    }

    // which maps the rooms come from
    public IEnumerable<AreaKey> Areas() =>
        Rooms.Select(r => (r.Sid, r.Mode)).Distinct()
            .Select(a => AreaData.Get(a.Sid) is { } data ? new AreaKey(data.ID, a.Mode) : (AreaKey?)null)
            .Where(k => k.HasValue).Select(k => k.Value);

    // puts it back together, rebuildable bit is tiny, but needs the same mods to do it
    public LinkedMap Rebuild()
    {
        var map = new LinkedMap();
        var linked = new List<LinkedRoom>();
        // Every room is created before any edge or warp, because those refer to rooms by index
        // into linked, which has to line up with Rooms.
        foreach (var room in Rooms)
        {
            var stat = FindStatic(room) ?? throw new BlueprintMismatch($"{room} is no longer in the room configs, map was made with CelesteRanked {RankedVersion}, you have {RankedVersionNow()}");
            // The mirrored flag makes the config found by name get shifted again, so the
            // fingerprint check below runs on the shifted result.
            if (room.Mirrored)
            {
                stat = RoomMirror.Shifted(stat, RoomMirror.ShiftFor(stat, 3f)) ?? throw new BlueprintMismatch($"{room} cant be mirrored anymore: {RoomMirror.Blocker(stat)}");
            }
            // Catches any change in the room's generated level data, even when its name and copy
            // index still match.
            if (Fingerprint(stat) != room.Fingerprint) throw new BlueprintMismatch(ChangedMessage(room, stat));

            var r = new LinkedRoom(stat, new Vector2(room.X, room.Y)) { IsBacktrack = room.Backtrack };
            foreach (var key in room.UsedKeyholes) r.UsedKeyholes.Add(key);
            linked.Add(r);
            map.AddRoom(r);
        }

        // Each group's dictionary is built once, so rooms sharing a group get the same dictionary
        // object again, as at capture.
        var warpMaps = WarpGroups.Select(g => g.ToDictionary(e => e.Key, e => RoomAt(linked, e.Room))).ToList();
        for (int i = 0; i < Rooms.Count; i++) linked[i].WarpMap = Rooms[i].WarpGroup < 0 ? null : warpMaps[Rooms[i].WarpGroup];

        // Each Link becomes one LinkedEdge up front, and the nodes at both of its ends then add
        // that same object by id.
        var edges = Links.Select(link => MakeEdge(link, linked)).ToList();
        // collectables are kept by their spot index in the node
        for (int i = 0; i < Rooms.Count; i++)
            foreach (var node in Rooms[i].Nodes)
            {
                // Only nodes that had edges or items were saved; other nodes keep whatever the new
                // LinkedRoom gave them.
                var n = NodeOf(linked[i], node.Name);
                foreach (int key in node.Links)
                    n.Edges.Add(key >= 0 && key < edges.Count ? edges[key] : throw new BlueprintMismatch("bad link id"));
                foreach (var item in node.Items)
                {
                    // The spot index must still fall inside the node's current collectable list.
                    if (item.Spot < 0 || item.Spot >= n.Static.Collectables.Count)
                        throw new BlueprintMismatch($"{Rooms[i]} lost a collectable spot");
                    var spot = n.Static.Collectables[item.Spot];
                    n.Collectables[spot] = Tuple.Create(item.Kind, item.AutoBubble);
                    if (item.LockRoom >= 0) n.KeyLockRooms[spot] = RoomAt(linked, item.LockRoom);
                }
            }
        return map;
    }

    /// <summary>
    /// Bounds check for every stored room index, whether it comes from links, warp groups or lock
    /// rooms.
    /// </summary>
    private static LinkedRoom RoomAt(List<LinkedRoom> rooms, int index) =>
        index >= 0 && index < rooms.Count ? rooms[index] : throw new BlueprintMismatch("bad room index");
    private static LinkedNode NodeOf(LinkedRoom room, string name) =>
        room.Nodes.TryGetValue(name, out var node) ? node : throw new BlueprintMismatch($"{room.Static.Name} has no node {name}");

    /// <summary>
    /// Recreates one edge from its stored room, node and edge indices. For a hole pairing, it also
    /// checks that the two rooms still fit together at their saved positions.
    /// </summary>
    private LinkedEdge MakeEdge(Link link, List<LinkedRoom> rooms)
    {
        var roomA = RoomAt(rooms, link.RoomA);
        var roomB = RoomAt(rooms, link.RoomB);
        var a = NodeOf(roomA, link.NodeA);
        var b = NodeOf(roomB, link.NodeB);
        var edgeA = StaticEdgeAt(a, link.EdgeA);
        StaticEdge edgeB;
        // A negative EdgeB means side B uses its node's warp edge, so side A must still be a
        // custom warp.
        if (link.EdgeB < 0)
        {
            if (!edgeA.CustomWarp) throw new BlueprintMismatch($"{roomA.Static.Name} warp edge is no longer a warp");
            edgeB = b.Static.WarpEdge;
        }
        else
        {
            edgeB = StaticEdgeAt(b, link.EdgeB);
            // When both sides are holes, Compatible must give an offset other than int.MinValue.
            // Room B placed next to room A at that offset must also land exactly on its saved
            // position.
            if (edgeA.HoleTarget != null && edgeB.HoleTarget != null)
            {
                int off = edgeA.HoleTarget.Compatible(edgeB.HoleTarget);
                if (off == int.MinValue || roomB.Static.AdjacentPosition(roomA.Bounds, edgeA.HoleTarget.Side, off) != roomB.Position)
                    throw new BlueprintMismatch($"{roomA.Static.Name} and {roomB.Static.Name} no longer connect");
            }
        }
        return new LinkedEdge { NodeA = a, NodeB = b, StaticA = edgeA, StaticB = edgeB };
    }

    private static StaticEdge StaticEdgeAt(LinkedNode node, int index) =>
        index >= 0 && index < node.Static.Edges.Count ? node.Static.Edges[index] : throw new BlueprintMismatch($"{node.Room.Static.Name} lost an exit");

    // says which bit is different, design or just a mod
    private string ChangedMessage(Room room, StaticRoom stat)
    {
        // Called once the room hash differs. If the raw map level still hashes the same, only the
        // room config changed, so the message points at CelesteRanked versions. Otherwise the map
        // itself changed, and the message names the source mod's version, or just the mod when the
        // saved version matches or is missing.
        string now = RankedVersionNow();
        if (MapFingerprint(stat) == room.MapFingerprint)
            return $"{room} room config changed" + (RankedVersion != now ? $", map was made with CelesteRanked {RankedVersion}, you have {now}" : " since map was made");
        var src = SourceOf(room.Sid);
        return Sources.TryGetValue(room.Sid, out var was) && was.Version != src.Version
            ? $"{room} changed, map was made with {was.Name} {was.Version}, you have {src.Version}"
            : $"{room} changed in {src.Name} since map was made";
    }

    private static string RankedVersionNow() => CelesteRankedModule.Instance.Metadata.VersionString;

    /// <summary>
    /// Finds which mod supplied the map asset; if the lookup fails or the asset has no mod source,
    /// the base game name and version are used.
    /// </summary>
    private static (string Name, string Version) SourceOf(string sid)
    {
        if (Everest.Content.TryGet("Maps/" + sid, out var asset) && asset.Source?.Mod is { } mod) return (mod.Name, mod.VersionString);
        return ("Celeste", ((Monocle.Engine)global::Celeste.Celeste.Instance).Version.ToString());
    }

    // checked when rebuilding, hashes the level data the room makes
    public static ulong Fingerprint(StaticRoom room) => Hash(room.MakeLevelData(Vector2.Zero));

    /// <summary>
    /// Hashes the raw level from the map, while Fingerprint hashes what the room config generates;
    /// ChangedMessage compares the two to tell which side changed.
    /// </summary>
    public static ulong MapFingerprint(StaticRoom room) => Hash(room.Level);

    /// <summary>
    /// Adds size, solids, spawns, entities and triggers in that order. The marker string keeps data
    /// at the end of the entities apart from the same data at the start of the triggers.
    /// </summary>
    private static ulong Hash(LevelData level)
    {
        var h = new Fnv().Add(level.Bounds.Width).Add(level.Bounds.Height).Add(level.Solids ?? "");
        foreach (var s in level.Spawns) h.Add(s.X).Add(s.Y);
        foreach (var e in level.Entities) AddEntity(h, e);
        h.Add("|triggers|");
        foreach (var e in level.Triggers) AddEntity(h, e);
        return h.Value;
    }

    // keep in same order every run
    private static void AddEntity(Fnv h, EntityData e)
    {
        // A null name hashes as empty, and nodes go in their stored order.
        h.Add(e.Name ?? "").Add(e.ID).Add(e.Position.X).Add(e.Position.Y).Add(e.Width).Add(e.Height);
        if (e.Nodes != null) foreach (var n in e.Nodes) h.Add(n.X).Add(n.Y);
        // Values are sorted by ordinal key so dictionary order can't change the hash, and
        // invariant culture keeps number text the same on any locale.
        if (e.Values != null)
            foreach (var kv in e.Values.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                h.Add(kv.Key).Add(Convert.ToString(kv.Value, CultureInfo.InvariantCulture) ?? "");
    }

    /// <summary>
    /// Writes fields in exactly the order FromBytes reads them. Values that use -1 for none are
    /// written as value+1, so none goes out as 0.
    /// </summary>
    public byte[] ToBytes()
    {
        using var stream = new MemoryStream();
        // leaveOpen is true so that disposing the writer at the end of this block flushes it
        // without closing the stream that ToArray reads.
        using (var w = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            w.Write(Format);
            w.Write(BakeSeed);
            w.Write(RankedVersion);

            // SID table: rooms refer to it by index, so each SID and its source are written once.
            var sids = Rooms.Select(r => r.Sid).Distinct().ToList();
            w.Write7BitEncodedInt(sids.Count);
            foreach (var sid in sids)
            {
                var src = Sources.TryGetValue(sid, out var s) ? s : (Name: "", Version: "");
                w.Write(sid);
                w.Write(src.Name);
                w.Write(src.Version);
            }

            w.Write7BitEncodedInt(Rooms.Count);
            foreach (var room in Rooms)
            {
                w.Write7BitEncodedInt(sids.IndexOf(room.Sid));
                // Mode, and item Kind below, are written as a single byte each.
                w.Write((byte)room.Mode);
                w.Write(room.Level);
                w.Write7BitEncodedInt(room.Copy);
                w.Write(room.X);
                w.Write(room.Y);
                w.Write(room.Backtrack);
                w.Write(room.Fingerprint);
                w.Write(room.MapFingerprint);
                w.Write7BitEncodedInt(room.UsedKeyholes.Count);
                foreach (int key in room.UsedKeyholes) w.Write(key);
                // +1 so no group (-1) becomes 0; FromBytes subtracts 1 again.
                w.Write7BitEncodedInt(room.WarpGroup + 1);
                w.Write7BitEncodedInt(room.Nodes.Count);
                foreach (var node in room.Nodes)
                {
                    w.Write(node.Name);
                    w.Write7BitEncodedInt(node.Links.Count);
                    foreach (int link in node.Links) w.Write7BitEncodedInt(link);
                    w.Write7BitEncodedInt(node.Items.Count);
                    foreach (var item in node.Items)
                    {
                        w.Write7BitEncodedInt(item.Spot);
                        w.Write((byte)item.Kind);
                        w.Write(item.AutoBubble);
                        w.Write7BitEncodedInt(item.LockRoom + 1);
                    }
                }
            }

            w.Write7BitEncodedInt(Links.Count);
            foreach (var link in Links)
            {
                w.Write7BitEncodedInt(link.RoomA);
                w.Write(link.NodeA);
                // An EdgeA or EdgeB of -1 is written as 0.
                w.Write7BitEncodedInt(link.EdgeA + 1);
                w.Write7BitEncodedInt(link.RoomB);
                w.Write(link.NodeB);
                w.Write7BitEncodedInt(link.EdgeB + 1);
            }

            w.Write7BitEncodedInt(WarpGroups.Count);
            foreach (var group in WarpGroups)
            {
                w.Write7BitEncodedInt(group.Count);
                foreach (var (key, room) in group)
                {
                    w.Write(key);
                    w.Write7BitEncodedInt(room);
                }
            }

            // mirrored rooms go at the end, only when there are any
            var mirrored = Enumerable.Range(0, Rooms.Count).Where(i => Rooms[i].Mirrored).ToList();
            // Nothing is written when no room is mirrored. FromBytes detects this by reaching the
            // end of the stream, so this section has to stay last.
            if (mirrored.Count > 0)
            {
                w.Write7BitEncodedInt(mirrored.Count);
                foreach (int i in mirrored) w.Write7BitEncodedInt(i);
            }
        }
        return stream.ToArray();
    }

    public static MapBlueprint FromBytes(byte[] data)
    {
        using var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
        byte format = r.ReadByte();
        // A format byte of any other value stops the read here, before any later field is read
        // with the wrong layout.
        if (format != Format) throw new BlueprintMismatch($"blueprint format {format} isnt supported by this build :( ");

        var bp = new MapBlueprint { BakeSeed = r.ReadInt32(), RankedVersion = r.ReadString() };

        var sids = new List<string>();
        int sidCount = r.Read7BitEncodedInt();
        for (int i = 0; i < sidCount; i++)
        {
            string sid = r.ReadString();
            sids.Add(sid);
            bp.Sources[sid] = (r.ReadString(), r.ReadString());
        }

        int roomCount = r.Read7BitEncodedInt();
        for (int i = 0; i < roomCount; i++)
        {
            var room = new Room
            {
                Sid = sids[r.Read7BitEncodedInt()],
                Mode = (AreaMode)r.ReadByte(),
                Level = r.ReadString(),
                Copy = r.Read7BitEncodedInt(),
                X = r.ReadInt32(),
                Y = r.ReadInt32(),
                Backtrack = r.ReadBoolean(),
                Fingerprint = r.ReadUInt64(),
                MapFingerprint = r.ReadUInt64(),
            };
            int keyCount = r.Read7BitEncodedInt();
            for (int k = 0; k < keyCount; k++) room.UsedKeyholes.Add(r.ReadInt32());
            // Reverses the +1 from ToBytes, giving -1 for a room with no warp group.
            room.WarpGroup = r.Read7BitEncodedInt() - 1;

            int nodeCount = r.Read7BitEncodedInt();
            for (int n = 0; n < nodeCount; n++)
            {
                var node = new Node { Name = r.ReadString() };
                int linkCount = r.Read7BitEncodedInt();
                for (int l = 0; l < linkCount; l++) node.Links.Add(r.Read7BitEncodedInt());
                int itemCount = r.Read7BitEncodedInt();
                for (int t = 0; t < itemCount; t++)
                    node.Items.Add(new Item
                    {
                        Spot = r.Read7BitEncodedInt(),
                        Kind = (LinkedCollectable)r.ReadByte(),
                        AutoBubble = r.ReadBoolean(),
                        LockRoom = r.Read7BitEncodedInt() - 1,
                    });
                room.Nodes.Add(node);
            }
            bp.Rooms.Add(room);
        }

        int linksCount = r.Read7BitEncodedInt();
        for (int i = 0; i < linksCount; i++)
            bp.Links.Add(new Link
            {
                RoomA = r.Read7BitEncodedInt(),
                NodeA = r.ReadString(),
                EdgeA = r.Read7BitEncodedInt() - 1,
                RoomB = r.Read7BitEncodedInt(),
                NodeB = r.ReadString(),
                EdgeB = r.Read7BitEncodedInt() - 1,
            });

        int groupCount = r.Read7BitEncodedInt();
        for (int i = 0; i < groupCount; i++)
        {
            var group = new List<(string Key, int Room)>();
            int entryCount = r.Read7BitEncodedInt();
            for (int e = 0; e < entryCount; e++) group.Add((r.ReadString(), r.Read7BitEncodedInt()));
            bp.WarpGroups.Add(group);
        }

        // Any bytes left after the warp groups can only be the mirrored room list.
        if (r.BaseStream.Position < r.BaseStream.Length)
        {
            int mirroredCount = r.Read7BitEncodedInt();
            for (int i = 0; i < mirroredCount; i++)
            {
                int index = r.Read7BitEncodedInt();
                // Mirrored indices point into the rooms just read, so they are checked against
                // that count.
                if (index < 0 || index >= bp.Rooms.Count) throw new BlueprintMismatch("bad mirrored room index");
                bp.Rooms[index].Mirrored = true;
            }
        }
        return bp;
    }

    /// <summary>
    /// FNV-1a style hash: each byte is XORed into Value, which is then multiplied, relying on
    /// unchecked ulong wraparound.
    /// </summary>
    private sealed class Fnv
    {
        public ulong Value = 14695981039346656037UL;
        /// <summary>
        /// A string adds its UTF-8 bytes and then its length, so "ab" followed by "c" hashes
        /// differently from "a" followed by "bc".
        /// </summary>
        public Fnv Add(string s) { foreach (byte b in Encoding.UTF8.GetBytes(s)) Value = (Value ^ b) * 1099511628211UL; return Add(s.Length); }
        /// <summary>
        /// An int goes in as four bytes, lowest first; e.g. 258 adds 2, 1, 0, 0.
        /// </summary>
        public Fnv Add(int v) { for (int i = 0; i < 4; i++) Value = (Value ^ (byte)(v >> (i * 8))) * 1099511628211UL; return this; }
        /// <summary>
        /// A float hashes by its bit pattern, so 0 and -0 give different values.
        /// </summary>
        public Fnv Add(float v) => Add(BitConverter.SingleToInt32Bits(v));
    }

    /// <summary>
    /// Saved form of one placed room: Sid, Mode, Level and Copy find its config again, the two
    /// hashes check it, and X and Y place it.
    /// </summary>
    public sealed class Room
    {
        public string Sid = "";
        public AreaMode Mode;
        public string Level = "";
        public int Copy;
        public int X, Y;
        public bool Backtrack;
        public bool Mirrored;
        public ulong Fingerprint;
        public ulong MapFingerprint;
        public List<int> UsedKeyholes = new();
        public int WarpGroup = -1;
        public List<Node> Nodes = new();
        /// <summary>
        /// Used in error messages; e.g. Mode 1 prints B, and Copy 2 adds #2.
        /// </summary>
        public override string ToString() => $"{Sid} {(char)('A' + Mode)} {Level}" + (Copy > 0 ? $"#{Copy}" : "");
    }

    /// <summary>
    /// Links holds indices into the blueprint's Links list; only nodes with edges or collectables
    /// are kept.
    /// </summary>
    public sealed class Node
    {
        public string Name = "";
        public List<int> Links = new();
        public List<Item> Items = new();
    }

    /// <summary>
    /// Spot is an index into the static node's collectable list; LockRoom is a room index, or -1.
    /// </summary>
    public sealed class Item
    {
        public int Spot;
        public LinkedCollectable Kind;
        public bool AutoBubble;
        public int LockRoom = -1;
    }

    /// <summary>
    /// EdgeA and EdgeB are positions in each node's static edge list; EdgeB -1 means side B uses
    /// its warp edge.
    /// </summary>
    public sealed class Link
    {
        public int RoomA, RoomB, EdgeA, EdgeB;
        public string NodeA = "", NodeB = "";
    }
}
