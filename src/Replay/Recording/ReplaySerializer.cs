/*
 * Converts a ReplayFile to and from a byte array made of an uncompressed magic string and
 * container version followed by one Brotli-compressed body. The body is a list of framed sections
 * (id byte, version byte, Int32 length, payload) ended by a zero byte, and the Rooms section nests
 * one such list per room. Each Write method has a Read counterpart that must consume the same
 * fields, in the same order and at the same widths. On load, each section is parsed from its own
 * buffered payload. A section that is unknown, too new or malformed is recorded through Degrade
 * and skipped while the rest still loads, but an exception from the Header section reaches the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Microsoft.Xna.Framework;
using Celeste.Mod;

namespace Celeste.Mod.CelesteRanked.Replay.Recording;

public static class ReplaySerializer
{
    /// <summary>
    /// Bound of 216,000 (60*60*60) applied on read to room frame counts and to the hair style
    /// count. A negative or larger value throws InvalidDataException, which the section loop turns
    /// into a degraded section.
    /// </summary>
    private const int MaxFrameCount = 60 * 60 * 60;
    /// <summary>
    /// Largest payload ReadSections accepts: 134,217,728 bytes. A declared length outside 0 to this
    /// value ends that section list where it stands, and the sections after it in the same list are
    /// not read.
    /// </summary>
    private const int MaxSectionBytes = 128 * 1024 * 1024;

    // zero byte ends section list
    private const byte SectionEnd = 0;

    // PlayerFrame's Write emits 96 bytes exactly
    private const int PlayerFrameBytes = 96;

    // flags for SpriteTint / per-hair colors
    private const byte HairStyleHasTint = 1 << 0;
    private const byte HairStyleHasColors = 1 << 1;

    // ============================================================
    //                  top level sections
    // ============================================================

    private static class SectionId
    {
        /// <summary>
        /// Ids start at 1, so no section tag can equal SectionEnd. WriteBody does not write in
        /// numeric order; the reader dispatches on the id, not on position, apart from headerOnly
        /// stopping after the Header.
        /// </summary>
        public const byte Header = 1;
        public const byte Dependencies = 2;
        public const byte StringTables = 3;
        public const byte Events = 4;
        public const byte Sfx = 5;
        public const byte Trails = 6;
        public const byte Music = 7;
        public const byte CoreModes = 8;
        public const byte SessionState = 9;
        public const byte Dust = 10;
        public const byte SpeedRings = 11;
        public const byte SlashFx = 12;
        public const byte Rooms = 13;
        public const byte HairStyles = 14;
        public const byte Blueprint = 15;
        public const byte RequiredMods = 16;
        public const byte ExcludedMaps = 17;
    }

    /// <summary>
    /// Highest section version this build writes or accepts. ReadPlayerFrames and ScreenDelta.Read
    /// branch on the version stored with each room section.
    /// </summary>
    private static class Ver
    {
        public const byte All = 1;
        public const byte ScreenFrames = 2;
        public const byte PlayerFrames = 2;
    }

    /// <summary>
    /// Every top-level id maps to version 1, so any top-level section stamped 2 or higher is
    /// skipped as too new, whatever its id.
    /// </summary>
    private static byte MaxVersion(byte sectionId) => sectionId switch
    {
        _ => Ver.All
    };

    // ============================================================
    //                       room sections
    // ============================================================

    private static class RoomSectionId
    {
        public const byte Header = 1;
        public const byte Entities = 2;
        public const byte PlayerFrames = 3;
        public const byte ScreenFrames = 4;
        public const byte EntityFrames = 5;
        public const byte Keyframes = 6;
        public const byte SpikeTriggers = 7;
    }

    /// <summary>
    /// Room PlayerFrames and ScreenFrames accept up to version 2. Every other room id, including
    /// ids this build does not know, accepts only version 1.
    /// </summary>
    private static byte MaxRoomVersion(byte sectionId) => sectionId switch
    {
        RoomSectionId.PlayerFrames => Ver.PlayerFrames,
        RoomSectionId.ScreenFrames => Ver.ScreenFrames,
        _ => Ver.All
    };

    // ============================================================
    //                          serialize
    // ============================================================

    public static byte[] Serialize(ReplayFile replay)
    {
        byte[] raw;
        using (var rawMs = new MemoryStream())
        {
            // The whole body is built in memory because Brotli compresses it in one call.
            // leaveOpen keeps rawMs usable after the writer is disposed and flushed, so ToArray
            // sees every byte.
            using (var bw = new BinaryWriter(rawMs, Encoding.UTF8, leaveOpen: true))
                WriteBody(bw, replay);
            raw = rawMs.ToArray();
        }

        // The buffer is sized to the largest output Brotli can produce for this input. TryCompress
        // returns false if it cannot compress into it, and only the first compressedLen bytes are
        // used afterwards.
        var compressed = new byte[BrotliEncoder.GetMaxCompressedLength(raw.Length)];
        if (!BrotliEncoder.TryCompress(raw, compressed, out int compressedLen, quality: 6, window: 22))
            throw new InvalidOperationException("brotli compression failed");

        using var file = new MemoryStream();
        using (var bw = new BinaryWriter(file, Encoding.UTF8, leaveOpen: true))
        {
            // Written raw, in the order OpenBody checks them: the ASCII magic bytes, then the
            // container version, which OpenBody reads back as an Int32.
            bw.Write(Encoding.ASCII.GetBytes(ReplayMagic.Container));
            bw.Write(ReplayMagic.ContainerVersion);
        }
        // Only the used part of the oversized buffer is appended. The file ends with the Brotli
        // stream and carries no length for it.
        file.Write(compressed, 0, compressedLen);
        return file.ToArray();
    }

    /// <summary>
    /// The body is written to a scratch buffer first so its length is known before the frame is
    /// written. The frame is id, version, Int32 length and payload, so a 10-byte payload takes 16
    /// bytes. ReadSections reads exactly this frame.
    /// </summary>
    private static void WriteSection(BinaryWriter w, byte id, byte version, Action<BinaryWriter> body)
    {
        byte[] payload;
        using (var ms = new MemoryStream())
        {
            using (var bw = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
                body(bw);
            payload = ms.ToArray();
        }
        w.Write(id);
        w.Write(version);
        w.Write(payload.Length);
        w.Write(payload);
    }

    /// <summary>
    /// Header goes first: DeserializeHeader stops once the Header section is read, so a preview
    /// decodes one section. Blueprint and ExcludedMaps are left out when null or empty, and the
    /// reader then leaves those properties unset. The final SectionEnd closes the top-level list.
    /// </summary>
    private static void WriteBody(BinaryWriter w, ReplayFile replay)
    {
        WriteSection(w, SectionId.Header, Ver.All, bw => WriteHeader(bw, replay));
        var blueprint = replay.Blueprint;
        if (blueprint != null && blueprint.Length > 0)
            WriteSection(w, SectionId.Blueprint, Ver.All, bw => bw.Write(blueprint));
        var excluded = replay.ExcludedMaps;
        if (excluded != null && excluded.Length > 0)
            WriteSection(w, SectionId.ExcludedMaps, Ver.All, bw =>
            {
                // The count is an Int32 here, unlike the UInt16 counts of most lists.
                // ReadExcludedMaps rejects counts above 1000.
                bw.Write(excluded.Length);
                foreach (var sid in excluded) bw.Write(sid);
            });
        WriteSection(w, SectionId.Dependencies, Ver.All, bw => WriteDependencies(bw, replay));
        WriteSection(w, SectionId.RequiredMods, Ver.All, bw => WriteModList(bw, replay.RequiredMods));
        WriteSection(w, SectionId.StringTables, Ver.All, bw =>
        {
            WriteStringTable(bw, replay.AnimationNames);
            WriteStringTable(bw, replay.SfxNames);
        });
        WriteSection(w, SectionId.Events, Ver.All, bw => WriteEvents(bw, replay));
        WriteSection(w, SectionId.Sfx, Ver.All, bw => WriteSfx(bw, replay));
        WriteSection(w, SectionId.Trails, Ver.All, bw => WriteTrails(bw, replay));
        WriteSection(w, SectionId.Music, Ver.All, bw => WriteMusic(bw, replay));
        WriteSection(w, SectionId.CoreModes, Ver.All, bw => WriteCoreModes(bw, replay));
        WriteSection(w, SectionId.SessionState, Ver.All, bw => WriteSessionState(bw, replay));
        WriteSection(w, SectionId.Dust, Ver.All, bw => WriteDust(bw, replay));
        WriteSection(w, SectionId.SpeedRings, Ver.All, bw => WriteSpeedRings(bw, replay));
        WriteSection(w, SectionId.SlashFx, Ver.All, bw => WriteSlashFx(bw, replay));
        WriteSection(w, SectionId.HairStyles, Ver.All, bw => WriteHairStyles(bw, replay));
        WriteSection(w, SectionId.Rooms, Ver.All, bw =>
        {
            // The room count is a UInt16. Each room then follows as its own nested section list,
            // ended by SectionEnd, all inside this single Rooms payload.
            bw.Write((ushort)replay.Rooms.Count);
            foreach (var room in replay.Rooms) WriteRoomBlock(bw, room);
        });
        w.Write(SectionEnd);
    }

    /// <summary>
    /// Field order and widths must match ReadHeader. Strings use BinaryWriter's length-prefixed
    /// UTF-8 form, which ReadString reverses. The participant count goes out as a UInt16, the width
    /// ReadHeader reads back.
    /// </summary>
    private static void WriteHeader(BinaryWriter w, ReplayFile replay)
    {
        w.Write(replay.PlayerId);
        w.Write(replay.RecordingId);
        w.Write(replay.ReplayName);
        w.Write(replay.RecordedAtUnix);
        w.Write(replay.MapSID);
        w.Write(replay.MapMode);
        w.Write(replay.MapCode);
        w.Write(replay.Seed);
        w.Write(replay.PoolVersion);
        w.Write(replay.ConfigVersion);
        w.Write(replay.CodeVersion);
        w.Write(replay.GenLength);
        w.Write(replay.GenDifficulty);
        w.Write(replay.GenDashes);
        w.Write(replay.GenStrawberries);
        w.Write(replay.StartRoom);
        w.Write(replay.StartedFromBeginning);
        w.Write(replay.Completed);
        w.Write(replay.TotalTimeSeconds);
        w.Write(replay.Tier);
        w.Write(replay.SubTier);
        // participants
        w.Write((ushort)replay.Participants.Count);
        foreach (var p in replay.Participants)
        {
            w.Write(p.PlayerId);
            w.Write(p.Username);
        }
    }

    private static void WriteDependencies(BinaryWriter w, ReplayFile replay)
    {
        WriteModList(w, replay.Dependencies);
    }

    /// <summary>
    /// Shared by the Dependencies and RequiredMods sections. The format is a UInt16 count followed
    /// by a name string and a version string per mod, as ReadModList expects.
    /// </summary>
    private static void WriteModList(BinaryWriter w, List<ModDependency> mods)
    {
        w.Write((ushort)mods.Count);
        foreach (var m in mods)
        {
            w.Write(m.Name);
            w.Write(m.Version);
        }
    }

    /// <summary>
    /// Int32 count, then per event the frame index, the type as one byte and the room index.
    /// ReadEvents reads these as UInt32, byte and UInt16, so a record is 7 bytes.
    /// </summary>
    private static void WriteEvents(BinaryWriter w, ReplayFile replay)
    {
        w.Write(replay.Events.Count);
        foreach (var ev in replay.Events)
        {
            w.Write(ev.FrameIndex);
            w.Write((byte)ev.Type);
            w.Write(ev.RoomIndex);
        }
    }

    private static void WriteSfx(BinaryWriter w, ReplayFile replay)
    {
        w.Write(replay.Sfx.Count);
        foreach (var sfx in replay.Sfx)
        {
            w.Write(sfx.FrameIndex);
            w.Write(sfx.SfxIndex);
            w.Write(sfx.HasPosition);
            // X and Y are present only when HasPosition is non-zero, so records are 11 or 19
            // bytes. ReadSfx tests the same byte before reading the coordinates, and
            // StopFrameIndex follows in both cases.
            if (sfx.HasPosition != 0)
            {
                w.Write(sfx.X);
                w.Write(sfx.Y);
            }
            w.Write(sfx.StopFrameIndex);
        }
    }

    private static void WriteTrails(BinaryWriter w, ReplayFile replay)
    {
        // With the widths ReadTrails uses, each trail is 31 bytes: frame index, four floats, three
        // colour bytes, Int32 depth and float duration.
        w.Write(replay.Trails.Count);
        foreach (var t in replay.Trails)
        {
            w.Write(t.FrameIndex);
            w.Write(t.X);
            w.Write(t.Y);
            w.Write(t.ScaleX);
            w.Write(t.ScaleY);
            w.Write(t.R);
            w.Write(t.G);
            w.Write(t.B);
            w.Write(t.Depth);
            w.Write(t.Duration);
        }
    }

    private static void WriteMusic(BinaryWriter w, ReplayFile replay)
    {
        w.Write(replay.Music.Count);
        foreach (var m in replay.Music)
        {
            w.Write(m.FrameIndex);
            w.Write(m.MusicIndex);
            w.Write(m.AmbienceIndex);
            w.Write(m.Progress);
        }
    }

    private static void WriteCoreModes(BinaryWriter w, ReplayFile replay)
    {
        w.Write(replay.CoreModes.Count);
        foreach (var c in replay.CoreModes)
        {
            w.Write(c.FrameIndex);
            w.Write(c.Mode);
        }
    }

    private static void WriteSessionState(BinaryWriter w, ReplayFile replay)
    {
        // Value is a length-prefixed string, so records vary in size and can only be read one
        // after another.
        w.Write(replay.SessionState.Count);
        foreach (var s in replay.SessionState)
        {
            w.Write(s.FrameIndex);
            w.Write(s.Kind);
            w.Write(s.Added);
            w.Write(s.Value);
        }
    }

    private static void WriteDust(BinaryWriter w, ReplayFile replay)
    {
        w.Write(replay.Dust.Count);
        foreach (var d in replay.Dust)
        {
            w.Write(d.FrameIndex);
            w.Write(d.X);
            w.Write(d.Y);
            w.Write(d.Direction);
            w.Write(d.Count);
            w.Write(d.Fg);
        }
    }

    private static void WriteSpeedRings(BinaryWriter w, ReplayFile replay)
    {
        w.Write(replay.SpeedRings.Count);
        foreach (var r in replay.SpeedRings)
        {
            w.Write(r.FrameIndex);
            w.Write(r.X);
            w.Write(r.Y);
            w.Write(r.Angle);
            w.Write(r.R);
            w.Write(r.G);
            w.Write(r.B);
        }
    }

    private static void WriteSlashFx(BinaryWriter w, ReplayFile replay)
    {
        w.Write(replay.SlashFx.Count);
        foreach (var s in replay.SlashFx)
        {
            w.Write(s.FrameIndex);
            w.Write(s.X);
            w.Write(s.Y);
            w.Write(s.Direction);
        }
    }

    /// <summary>
    /// ReadBody reads the two tables of the StringTables section back to back: AnimationNames
    /// first, then SfxNames. Swapping the calls in either place mixes the tables.
    /// </summary>
    private static void WriteStringTable(BinaryWriter w, List<string> table)
    {
        w.Write((ushort)table.Count);
        foreach (var s in table) w.Write(s);
    }

    /// <summary>
    /// Same layout as WriteStringTable: a UInt16 count, then strings. Used for the room Keys,
    /// DoNotLoad and Flags lists.
    /// </summary>
    private static void WriteStringList(BinaryWriter w, List<string> items)
    {
        w.Write((ushort)items.Count);
        foreach (var s in items) w.Write(s);
    }

    /// <summary>
    /// Appends to the given list rather than replacing its contents.
    /// </summary>
    private static void ReadStringList(BinaryReader r, List<string> into)
    {
        int n = r.ReadUInt16();
        for (int i = 0; i < n; i++) into.Add(r.ReadString());
    }

    /// <summary>
    /// The player frame count also sets the frame count written for screen and entity frames, so a
    /// room's three per-frame streams have equal length on disk. Each room part is its own section,
    /// so ReadRoomBlock can skip one without losing the others. The closing SectionEnd stops
    /// ReadRoomBlock.
    /// </summary>
    private static void WriteRoomBlock(BinaryWriter w, RoomBlock room)
    {
        var nFrames = room.PlayerFrames.Count;

        WriteSection(w, RoomSectionId.Header, Ver.All, bw =>
        {
            bw.Write(room.RoomIndex);
            bw.Write(room.RoomName);
            bw.Write(room.StartFrame);
            bw.Write(room.CoreMode);
            WriteStringList(bw, room.Keys);
            WriteStringList(bw, room.DoNotLoad);
            WriteStringList(bw, room.Flags);
            bw.Write(room.Skipped);
        });
        WriteSection(w, RoomSectionId.Entities, Ver.All, bw =>
        {
            bw.Write((ushort)room.Entities.Count);
            foreach (var e in room.Entities)
            {
                bw.Write(e.EntityId);
                bw.Write(e.TypeName);
                bw.Write(e.SpawnX);
                bw.Write(e.SpawnY);
                bw.Write(e.SpawnFrame);
            }
        });
        WriteSection(w, RoomSectionId.PlayerFrames, Ver.PlayerFrames, bw =>
        {
            WritePlayerFrames(bw, room, nFrames);
        });
        WriteSection(w, RoomSectionId.ScreenFrames, Ver.ScreenFrames, bw =>
        {
            WriteScreenFrames(bw, room, nFrames);
        });
        WriteSection(w, RoomSectionId.EntityFrames, Ver.All, bw =>
        {
            WriteEntityFrames(bw, room, nFrames);
        });
        WriteSection(w, RoomSectionId.Keyframes, Ver.All, bw =>
        {
            // Keyframes reuse WriteEntityFrame, so a keyframe entity has the same variable-length
            // layout as a per-frame entity.
            bw.Write((ushort)room.Keyframes.Count);
            foreach (var kf in room.Keyframes)
            {
                bw.Write(kf.FrameIndex);
                bw.Write((ushort)kf.Entities.Count);
                foreach (var e in kf.Entities) WriteEntityFrame(bw, e);
            }
        });
        WriteSection(w, RoomSectionId.SpikeTriggers, Ver.All, bw =>
        {
            bw.Write((ushort)room.SpikeTriggers.Count);
            foreach (var t in room.SpikeTriggers)
            {
                bw.Write(t.EntityId);
                bw.Write(t.SegmentIndex);
                bw.Write(t.FrameIndex);
            }
        });
        w.Write(SectionEnd);
    }

    // Re-tiles n records of stride bytes into stride columns of n bytes, so
    // the same field of consecutive frames lies side by side.
    private static byte[] Transpose(byte[] rows, int stride)
    {
        // Example with stride 2 and rows a0 a1 b0 b1 c0 c1: n is 3, and byte i of record f moves
        // to i*3+f, giving a0 b0 c0 a1 b1 c1. If the length is not a multiple of stride, n rounds
        // down and the trailing bytes of cols stay zero.
        int n = rows.Length / stride;
        var cols = new byte[rows.Length];
        for (int f = 0; f < n; f++) for (int i = 0; i < stride; i++)
            cols[i * n + f] = rows[f * stride + i];
        return cols;
    }

    /// <summary>
    /// Inverse of Transpose for the same stride: byte i*n+f returns to f*stride+i, so
    /// UnTranspose(Transpose(x, s), s) equals x whenever x.Length is a multiple of s.
    /// </summary>
    private static byte[] UnTranspose(byte[] columns, int stride)
    {
        int n = columns.Length / stride;
        var rows = new byte[columns.Length];
        for (int f = 0; f < n; f++) for (int i = 0; i < stride; i++)
            rows[f * stride + i] = columns[i * n + f];
        return rows;
    }

    /// <summary>
    /// Order must match ReadPlayerFrames. At the widths that reader uses, the fields add up to
    /// PlayerFrameBytes: 17 floats (68), one UInt32 (4), three UInt16 (6) and 18 single bytes (18)
    /// make 96. Adding, removing or widening a field changes the total and trips the check in
    /// WritePlayerFrames.
    /// </summary>
    private static void WritePlayerFrame(BinaryWriter w, in PlayerFrame p)
    {
        w.Write(p.X); w.Write(p.Y); w.Write(p.RemainderX); w.Write(p.RemainderY);
        w.Write(p.SpeedX); w.Write(p.SpeedY);
        w.Write(p.StateMachineState); w.Write(p.Stamina); w.Write(p.Dashes);
        w.Write(p.InputBitmask); w.Write(p.AimAngle); w.Write(p.AnimationIndex);
        w.Write(p.Facing); w.Write(p.HairR); w.Write(p.HairG); w.Write(p.HairB);
        w.Write(p.Visible); w.Write(p.CameraX); w.Write(p.CameraY); w.Write(p.SessionTimeMs);
        w.Write(p.WindX); w.Write(p.WindY);
        w.Write(p.SpriteScaleX); w.Write(p.SpriteScaleY);
        w.Write(p.Ducking);
        w.Write(p.CoyoteFrames); w.Write(p.JumpFrames);
        w.Write(p.DashCooldownFrames); w.Write(p.ForceMoveFrames);
        w.Write(p.RetainFrames); w.Write(p.LiftFrames);
        w.Write(p.FreezeFrames); w.Write(p.NoControlFrames);
        w.Write(p.ForceMoveDir);
        w.Write(p.RetainedSpeed);
        w.Write(p.LiftBoostX); w.Write(p.LiftBoostY);
        w.Write(p.MaxFall);
        w.Write(p.Status);
    }

    private static void WritePlayerFrames(BinaryWriter w, RoomBlock room, int frameCount)
    {
        // The frame count comes first, then the column bytes with no length of their own. The
        // reader takes their size as count times 96, so 10 frames mean 960 bytes.
        w.Write(frameCount);
        using var buf = new MemoryStream();
        using (var bw = new BinaryWriter(buf, Encoding.UTF8, leaveOpen: true))
            for (int i = 0; i < frameCount; i++)
                WritePlayerFrame(bw, room.PlayerFrames[i]);
        var rows = buf.ToArray();
        // Stops before writing a file whose byte block ReadPlayerFrames would cut at the wrong
        // record boundaries.
        if (rows.Length != frameCount * PlayerFrameBytes)
            throw new InvalidOperationException("PlayerFrame layout changed, update pPlayerFrameBytes");
        // ReadPlayerFrames un-transposes only when the section version is 2 or higher. At version
        // 1 it reads the same fields as plain rows.
        w.Write(Transpose(rows, PlayerFrameBytes));
    }

    /// <summary>
    /// Each frame is stored against the one before it, starting from ScreenFrame.Default. The value
    /// from ScreenDelta.Mask is written as a UInt16, followed by whatever ScreenDelta.Write emits
    /// for it. ReadScreenFrames rebuilds the chain from the same Default, so frames decode only in
    /// order from the first.
    /// </summary>
    private static void WriteScreenFrames(BinaryWriter w, RoomBlock room, int frameCount)
    {
        w.Write(frameCount);
        var prev = ScreenFrame.Default;
        for (int i = 0; i < frameCount; i++)
        {
            // When the room has fewer screen frames than player frames, the last one (or Default
            // if there are none) is repeated up to frameCount. Screen frames past frameCount are
            // not written.
            var sf = i < room.ScreenFrames.Count ? room.ScreenFrames[i] : prev;
            ushort field = ScreenDelta.Mask(prev, sf);
            w.Write(field);
            ScreenDelta.Write(w, field, sf);
            prev = sf;
        }
    }

    private static void WriteEntityFrames(BinaryWriter w, RoomBlock room, int frameCount)
    {
        w.Write(frameCount);
        for (int i = 0; i < frameCount; i++)
        {
            // Frames past the end of EntityFrames, and null entries, are written as a count of 0.
            // Lists past frameCount are not written.
            var list = i < room.EntityFrames.Count ? room.EntityFrames[i] : null;
            var n = (ushort)(list?.Count ?? 0);
            w.Write(n);
            if (list != null) foreach (var e in list) WriteEntityFrame(w, e);
        }
    }

    /// <summary>
    /// With ReadEntityFrame's widths, the fixed part is 18 bytes: UInt16 id, two floats, flags
    /// byte, UInt16 animation, mask byte and a float. Hair and tint each add 3 bytes when their
    /// flag bit is set, so a record is 18, 21 or 24 bytes. Flags must be written before the
    /// optional parts because the reader tests them first.
    /// </summary>
    private static void WriteEntityFrame(BinaryWriter w, EntityFrame e)
    {
        w.Write(e.EntityId);
        w.Write(e.X);
        w.Write(e.Y);
        w.Write(e.Flags);
        w.Write(e.AnimIndex);
        w.Write(e.GfxMask);
        w.Write(e.Extra);
        if ((e.Flags & EntityFrame.FlagHasHair) != 0)
        {
            w.Write(e.HairR);
            w.Write(e.HairG);
            w.Write(e.HairB);
        }
        if ((e.Flags & EntityFrame.FlagHasTint) != 0)
        {
            w.Write(e.TintR);
            w.Write(e.TintG);
            w.Write(e.TintB);
        }
    }

    // ============================================================
    //                         deserialize
    // ============================================================

    public static ReplayFile Deserialize(byte[] data)
    {
        // Disposing r also disposes the BrotliStream it wraps. Version on the result is the
        // container version read by OpenBody.
        var (r, version) = OpenBody(data);
        using (r)
            return ReadBody(r, version, headerOnly: false);
    }

    /// <summary>Reads only up to the Header section, for cheap previews.</summary>
    public static ReplayFile DeserializeHeader(byte[] data)
    {
        // If Header is the first section, only the header fields and participants are filled. If
        // it comes later, every section before it is parsed too.
        var (r, version) = OpenBody(data);
        using (r)
            return ReadBody(r, version, headerOnly: true);
    }

    /// <summary>
    /// Returns a reader at the start of the decompressed body, together with the container version.
    /// Errors here are thrown, not degraded, so a bad magic or unsupported version fails the whole
    /// call.
    /// </summary>
    private static (BinaryReader reader, int version) OpenBody(byte[] data)
    {
        // The magic + version header is uncompressed so we can
        // reject bad input before decompressing.
        var raw = new MemoryStream(data);
        int fileVersion;
        // leaveOpen keeps raw alive after head is disposed, positioned just past the eight header
        // bytes, where the BrotliStream starts reading.
        using (var head = new BinaryReader(raw, Encoding.UTF8, leaveOpen: true))
        {
            // ReadBytes returns fewer than 4 bytes on short input instead of throwing, so a tiny
            // file fails this comparison. Input shorter than 8 bytes makes ReadInt32 throw
            // EndOfStreamException.
            var magic = Encoding.ASCII.GetString(head.ReadBytes(4));
            if (magic != ReplayMagic.Container)
                throw new InvalidDataException("Bad magic: expected CLRP, got " + magic);
            fileVersion = head.ReadInt32();
            if (fileVersion < ReplayMagic.MinContainerVersion ||
                fileVersion > ReplayMagic.ContainerVersion)
                throw new InvalidDataException(
                    $"Unsupported replay version {fileVersion} (this build reads " +
                    $"{ReplayMagic.MinContainerVersion}-{ReplayMagic.ContainerVersion})");
        }
        // Decompression is lazy, so problems in the Brotli data surface only as sections are read.
        var decompressed = new BrotliStream(raw, CompressionMode.Decompress);
        return (new BinaryReader(decompressed, Encoding.UTF8), fileVersion);
    }

    /// <summary>
    /// Names collect in DegradedSections for the summary at the end of ReadBody, in forms such as
    /// "section#5", "room 2 part#3" or "room 2" for a truncated room list.
    /// </summary>
    private static void Degrade(ReplayFile replay, string what, string why)
    {
        replay.DegradedSections.Add(what);
        Logger.Log(LogLevel.Debug, "CelesteRanked", $"[Replay] Skipped {what}: {why}");
    }

    private static void ReadHeader(BinaryReader r, ReplayFile replay)
    {
        replay.PlayerId = r.ReadString();
        replay.RecordingId = r.ReadString();
        replay.ReplayName = r.ReadString();
        replay.RecordedAtUnix = r.ReadInt64();
        replay.MapSID = r.ReadString();
        replay.MapMode = r.ReadByte();
        replay.MapCode = r.ReadString();
        replay.Seed = r.ReadString();
        replay.PoolVersion = r.ReadInt32();
        replay.ConfigVersion = r.ReadInt32();
        replay.CodeVersion = r.ReadInt32();
        replay.GenLength = r.ReadString();
        replay.GenDifficulty = r.ReadString();
        replay.GenDashes = r.ReadString();
        replay.GenStrawberries = r.ReadString();
        replay.StartRoom = r.ReadString();
        replay.StartedFromBeginning = r.ReadBoolean();
        replay.Completed = r.ReadBoolean();
        replay.TotalTimeSeconds = r.ReadSingle();
        replay.Tier = r.ReadString();
        replay.SubTier = r.ReadString();
        int n = r.ReadUInt16();
        for (int i = 0; i < n; i++)
            replay.Participants.Add(new ReplayParticipant
            {
                PlayerId = r.ReadString(),
                Username = r.ReadString(),
            });
    }

    private static string[] ReadExcludedMaps(BinaryReader r)
    {
        // A count outside 0 to 1000 throws, which ReadBody catches and degrades, leaving
        // ExcludedMaps unset.
        int n = r.ReadInt32();
        if (n < 0 || n > 1000)
            throw new InvalidDataException($"Bad excluded map count {n}");
        var sids = new string[n];
        for (int i = 0; i < n; i++) sids[i] = r.ReadString();
        return sids;
    }

    /// <summary>
    /// Section readers add to the lists of a fresh ReplayFile, so sections may come in any order. A
    /// second section with the same id appends to the same lists again, and a reader that throws
    /// partway keeps whatever it added before the throw.
    /// </summary>
    private static ReplayFile ReadBody(BinaryReader r, int version, bool headerOnly)
    {
        var replay = new ReplayFile { Version = version };

        foreach (var section in ReadSections(r, replay, "section"))
        {
            // The payload has already been consumed by ReadSections, so skipping a too-new section
            // keeps the stream aligned on the next frame.
            if (section.Version > MaxVersion(section.Id))
            {
                Degrade(replay, $"section#{section.Id}", $"version {section.Version} is newer than this build reads");
                continue;
            }
            try
            {
                // Parsing from the section's own payload keeps a reader that stops short or
                // overruns inside that payload. The next section still starts at its framed
                // offset.
                using (var sr = section.Open())
                    switch (section.Id)
                    {
                        case SectionId.Header: ReadHeader(sr, replay); break;
                        case SectionId.Dependencies: ReadDependencies(sr, replay); break;
                        case SectionId.StringTables:
                            ReadStringTable(sr, replay.AnimationNames);
                            ReadStringTable(sr, replay.SfxNames);
                            break;
                        case SectionId.Events: ReadEvents(sr, replay); break;
                        case SectionId.Sfx: ReadSfx(sr, replay); break;
                        case SectionId.Trails: ReadTrails(sr, replay); break;
                        case SectionId.Music: ReadMusic(sr, replay); break;
                        case SectionId.CoreModes: ReadCoreModes(sr, replay); break;
                        case SectionId.SessionState: ReadSessionState(sr, replay); break;
                        case SectionId.Dust: ReadDust(sr, replay); break;
                        case SectionId.SpeedRings: ReadSpeedRings(sr, replay); break;
                        case SectionId.SlashFx: ReadSlashFx(sr, replay); break;
                        case SectionId.HairStyles: ReadHairStyles(sr, replay); break;
                        case SectionId.Rooms: ReadRooms(sr, replay); break;
                        // Uses the payload array itself rather than a copy, so the replay holds
                        // the section buffer.
                        case SectionId.Blueprint: replay.Blueprint = section.Payload; break;
                        case SectionId.RequiredMods: ReadModList(sr, replay.RequiredMods); break;
                        case SectionId.ExcludedMaps: replay.ExcludedMaps = ReadExcludedMaps(sr); break;
                        default: Degrade(replay, $"section#{section.Id}", "unknown to this build"); break;
                    }
            }
            catch (Exception e) when (section.Id != SectionId.Header)
            {
                Degrade(replay, $"section#{section.Id}", e.Message);
            }
            // Leaving the foreach disposes the ReadSections iterator, and the rest of the Brotli
            // stream is never decompressed.
            if (headerOnly && section.Id == SectionId.Header) break;
        }

        if (replay.DegradedSections.Count > 0)
            Logger.Log(LogLevel.Info, "CelesteRanked",
                $"[Replay] Playing without {replay.DegradedSections.Count} section(s): "
                + string.Join(", ", replay.DegradedSections));
        return replay;
    }

    private static void ReadDependencies(BinaryReader r, ReplayFile replay)
    {
        ReadModList(r, replay.Dependencies);
    }

    private static void ReadModList(BinaryReader r, List<ModDependency> into)
    {
        int n = r.ReadUInt16();
        for (int i = 0; i < n; i++)
            into.Add(new ModDependency { Name = r.ReadString(), Version = r.ReadString() });
    }

    private static void ReadEvents(BinaryReader r, ReplayFile replay)
    {
        // Counts in these section readers are not bounded. A count larger than the payload holds
        // ends in EndOfStreamException from the payload reader, which ReadBody degrades. The type
        // byte is cast without checking it against ReplayEventType's defined values.
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++)
            replay.Events.Add(new ReplayEvent
            {
                FrameIndex = r.ReadUInt32(),
                Type = (ReplayEventType)r.ReadByte(),
                RoomIndex = r.ReadUInt16(),
            });
    }

    private static void ReadSfx(BinaryReader r, ReplayFile replay)
    {
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            var s = new SfxEvent
            {
                FrameIndex = r.ReadUInt32(),
                SfxIndex = r.ReadUInt16(),
                HasPosition = r.ReadByte(),
            };
            if (s.HasPosition != 0)
            {
                s.X = r.ReadSingle();
                s.Y = r.ReadSingle();
            }
            s.StopFrameIndex = r.ReadUInt32();
            replay.Sfx.Add(s);
        }
    }

    private static void WriteHairStyles(BinaryWriter w, ReplayFile replay)
    {
        w.Write(replay.HairStyles.Count);
        foreach (var h in replay.HairStyles)
        {
            w.Write(h.FrameIndex);
            w.Write(h.Dashes);
            byte flags = 0;
            // The flag byte lets the reader tell a null tint or null colour array apart from a
            // present one, and ReadHairStyles leaves absent parts null.
            if (h.SpriteTint != null) flags |= HairStyleHasTint;
            if (h.HairColors != null) flags |= HairStyleHasColors;
            w.Write(flags);
            if (h.SpriteTint is Color spriteTint) w.Write(spriteTint.PackedValue);
            if (h.HairColors is Color[] colors)
            {
                // Capped so the count fits the one-byte length: an array of 300 colours writes
                // 255, and the rest are not stored.
                int count = Math.Min(colors.Length, 255);
                w.Write((byte)count);
                for (int i = 0; i < count; i++) w.Write(colors[i].PackedValue);
            }
        }
    }

    private static void ReadHairStyles(BinaryReader r, ReplayFile replay)
    {
        int n = r.ReadInt32();
        // Unlike the other event lists, this count is bounded, using the same limit as frame
        // counts.
        if (n is < 0 or > MaxFrameCount)
            throw new InvalidDataException($"Hair style count {n} out of range (0-{MaxFrameCount})");
        for (int i = 0; i < n; i++)
        {
            var h = new HairStyleEvent { FrameIndex = r.ReadUInt32(), Dashes = r.ReadSByte() };
            byte flags = r.ReadByte();
            if ((flags & HairStyleHasTint) != 0)
                h.SpriteTint = new Color { PackedValue = r.ReadUInt32() };
            if ((flags & HairStyleHasColors) != 0)
            {
                // The array length comes from one byte, so at most 255 colours are rebuilt, each
                // from its packed 32-bit value.
                var colors = new Color[r.ReadByte()];
                for (int k = 0; k < colors.Length; k++)
                    colors[k] = new Color { PackedValue = r.ReadUInt32() };
                h.HairColors = colors;
            }
            replay.HairStyles.Add(h);
        }
    }

    private static void ReadTrails(BinaryReader r, ReplayFile replay)
    {
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++)
            replay.Trails.Add(new TrailEvent
            {
                FrameIndex = r.ReadUInt32(),
                X = r.ReadSingle(),
                Y = r.ReadSingle(),
                ScaleX = r.ReadSingle(),
                ScaleY = r.ReadSingle(),
                R = r.ReadByte(),
                G = r.ReadByte(),
                B = r.ReadByte(),
                Depth = r.ReadInt32(),
                Duration = r.ReadSingle(),
            });
    }

    private static void ReadMusic(BinaryReader r, ReplayFile replay)
    {
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++)
            replay.Music.Add(new MusicEvent
            {
                FrameIndex = r.ReadUInt32(),
                MusicIndex = r.ReadUInt16(),
                AmbienceIndex = r.ReadUInt16(),
                Progress = r.ReadByte(),
            });
    }

    private static void ReadCoreModes(BinaryReader r, ReplayFile replay)
    {
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++)
            replay.CoreModes.Add(new CoreModeEvent { FrameIndex = r.ReadUInt32(), Mode = r.ReadByte() });
    }

    private static void ReadSessionState(BinaryReader r, ReplayFile replay)
    {
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++)
            replay.SessionState.Add(new SessionStateEvent
            {
                FrameIndex = r.ReadUInt32(),
                Kind = r.ReadByte(),
                Added = r.ReadByte(),
                Value = r.ReadString(),
            });
    }

    private static void ReadDust(BinaryReader r, ReplayFile replay)
    {
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++)
            replay.Dust.Add(new DustEvent
            {
                FrameIndex = r.ReadUInt32(),
                X = r.ReadSingle(),
                Y = r.ReadSingle(),
                Direction = r.ReadSingle(),
                Count = r.ReadByte(),
                Fg = r.ReadByte(),
            });
    }

    private static void ReadSpeedRings(BinaryReader r, ReplayFile replay)
    {
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++)
            replay.SpeedRings.Add(new SpeedRingEvent
            {
                FrameIndex = r.ReadUInt32(),
                X = r.ReadSingle(),
                Y = r.ReadSingle(),
                Angle = r.ReadSingle(),
                R = r.ReadByte(),
                G = r.ReadByte(),
                B = r.ReadByte(),
            });
    }

    private static void ReadSlashFx(BinaryReader r, ReplayFile replay)
    {
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++)
            replay.SlashFx.Add(new SlashFxEvent
            {
                FrameIndex = r.ReadUInt32(),
                X = r.ReadSingle(),
                Y = r.ReadSingle(),
                Direction = r.ReadSingle(),
            });
    }

    private static void ReadRooms(BinaryReader r, ReplayFile replay)
    {
        // Rooms are read in sequence from the Rooms payload. The ordinal i names the room in
        // degrade messages and can differ from the RoomIndex stored in that room's header.
        int n = r.ReadUInt16();
        for (int i = 0; i < n; i++)
            replay.Rooms.Add(ReadRoomBlock(r, replay, i));
    }

    private static void ReadStringTable(BinaryReader r, List<string> table)
    {
        int n = r.ReadUInt16();
        for (int i = 0; i < n; i++) table.Add(r.ReadString());
    }

    /// <summary>
    /// Works like ReadBody at room level, except every part, the room header included, is caught
    /// and degraded. A room whose header fails is still added, with default header fields.
    /// </summary>
    private static RoomBlock ReadRoomBlock(BinaryReader r, ReplayFile replay, int roomOrdinal)
    {
        var room = new RoomBlock();
        foreach (var section in ReadSections(r, replay, $"room {roomOrdinal}"))
        {
            if (section.Version > MaxRoomVersion(section.Id))
            {
                Degrade(replay, $"room {roomOrdinal} part#{section.Id}",
                    $"version {section.Version} is newer than this build reads");
                continue;
            }
            try
            {
                using (var sr = section.Open())
                    switch (section.Id)
                    {
                        case RoomSectionId.Header: ReadRoomHeader(sr, room); break;
                        case RoomSectionId.Entities: ReadRoomEntities(sr, room); break;
                        case RoomSectionId.PlayerFrames: ReadPlayerFrames(sr, room, section.Version); break;
                        case RoomSectionId.ScreenFrames: ReadScreenFrames(sr, room, section.Version); break;
                        case RoomSectionId.EntityFrames: ReadEntityFrames(sr, room); break;
                        case RoomSectionId.Keyframes: ReadKeyframes(sr, room); break;
                        case RoomSectionId.SpikeTriggers: ReadSpikeTriggers(sr, room); break;
                        default: Degrade(replay, $"room {roomOrdinal} part#{section.Id}", "unknown to this build"); break;
                    }
            }
            catch (Exception e)
            {
                Degrade(replay, $"room {roomOrdinal} part#{section.Id}", e.Message);
            }
        }
        return room;
    }

    private static void ReadRoomHeader(BinaryReader r, RoomBlock room)
    {
        room.RoomIndex = r.ReadUInt16();
        room.RoomName = r.ReadString();
        room.StartFrame = r.ReadUInt32();
        room.CoreMode = r.ReadByte();
        ReadStringList(r, room.Keys);
        ReadStringList(r, room.DoNotLoad);
        ReadStringList(r, room.Flags);
        room.Skipped = r.ReadBoolean();
    }

    private static void ReadRoomEntities(BinaryReader r, RoomBlock room)
    {
        int n = r.ReadUInt16();
        for (int i = 0; i < n; i++)
            room.Entities.Add(new EntityManifestEntry
            {
                EntityId = r.ReadUInt16(),
                TypeName = r.ReadString(),
                SpawnX = r.ReadSingle(),
                SpawnY = r.ReadSingle(),
                SpawnFrame = r.ReadUInt32(),
            });
    }

    private static int ReadFrameCount(BinaryReader r)
    {
        // Shared bound for the player, screen and entity frame sections. Each reads its own count,
        // so a room whose sections disagree keeps lists of different lengths.
        int n = r.ReadInt32();
        if (n is < 0 or > MaxFrameCount)
            throw new InvalidDataException($"Room frame count {n} out of range (0-{MaxFrameCount})");
        return n;
    }

    private static void ReadPlayerFrames(BinaryReader r, RoomBlock room, byte version)
    {
        int n = ReadFrameCount(r);
        // At version 2 or higher, the column block is n*96 bytes, at most 20,736,000 for the
        // largest allowed n, which fits in an Int32.
        if (version >= 2)
        {
            var cols = r.ReadBytes(n * PlayerFrameBytes);
            if (cols.Length != n * PlayerFrameBytes) throw new InvalidDataException("player frames truncd");
            // r now reads the rebuilt rows, so the loop below reads the same fields for either
            // layout.
            r = new BinaryReader(new MemoryStream(UnTranspose(cols, PlayerFrameBytes)));
        }
        // Presizing to n avoids regrowth while adding up to 216,000 frames.
        room.PlayerFrames.Capacity = n;
        for (int i = 0; i < n; i++)
        {
            room.PlayerFrames.Add(new PlayerFrame
            {
                X = r.ReadSingle(),
                Y = r.ReadSingle(),
                RemainderX = r.ReadSingle(),
                RemainderY = r.ReadSingle(),
                SpeedX = r.ReadSingle(),
                SpeedY = r.ReadSingle(),
                StateMachineState = r.ReadByte(),
                Stamina = r.ReadSingle(),
                Dashes = r.ReadByte(),
                InputBitmask = r.ReadUInt16(),
                AimAngle = r.ReadByte(),
                AnimationIndex = r.ReadUInt16(),
                Facing = r.ReadByte(),
                HairR = r.ReadByte(),
                HairG = r.ReadByte(),
                HairB = r.ReadByte(),
                Visible = r.ReadByte(),
                CameraX = r.ReadSingle(),
                CameraY = r.ReadSingle(),
                SessionTimeMs = r.ReadUInt32(),
                WindX = r.ReadSingle(),
                WindY = r.ReadSingle(),
                SpriteScaleX = r.ReadSingle(),
                SpriteScaleY = r.ReadSingle(),
                Ducking = r.ReadByte(),
                CoyoteFrames = r.ReadByte(),
                JumpFrames = r.ReadByte(),
                DashCooldownFrames = r.ReadByte(),
                ForceMoveFrames = r.ReadByte(),
                RetainFrames = r.ReadByte(),
                LiftFrames = r.ReadByte(),
                FreezeFrames = r.ReadByte(),
                NoControlFrames = r.ReadByte(),
                ForceMoveDir = r.ReadSByte(),
                RetainedSpeed = r.ReadSingle(),
                LiftBoostX = r.ReadSingle(),
                LiftBoostY = r.ReadSingle(),
                MaxFall = r.ReadSingle(),
                Status = r.ReadUInt16(),
            });
        }
    }

    /// <summary>
    /// The stored section version is passed to ScreenDelta.Read, and each decoded frame becomes the
    /// base for the next, mirroring WriteScreenFrames.
    /// </summary>
    private static void ReadScreenFrames(BinaryReader r, RoomBlock room, byte version)
    {
        int n = ReadFrameCount(r);
        var prev = ScreenFrame.Default;
        for (int i = 0; i < n; i++)
        {
            var field = r.ReadUInt16();
            prev = ScreenDelta.Read(r, field, prev, version);
            room.ScreenFrames.Add(prev);
        }
    }

    /// <summary>
    /// One list per frame, empty lists included, so index i stays aligned with player frame i.
    /// </summary>
    private static void ReadEntityFrames(BinaryReader r, RoomBlock room)
    {
        int n = ReadFrameCount(r);
        room.EntityFrames.Capacity = n;
        for (int i = 0; i < n; i++)
        {
            int count = r.ReadUInt16();
            var list = new List<EntityFrame>(count);
            for (int j = 0; j < count; j++) list.Add(ReadEntityFrame(r));
            room.EntityFrames.Add(list);
        }
    }

    private static void ReadKeyframes(BinaryReader r, RoomBlock room)
    {
        // The keyframe count and each keyframe's entity count are UInt16 values and are not
        // bounded by MaxFrameCount.
        int n = r.ReadUInt16();
        for (int i = 0; i < n; i++)
        {
            var kf = new Keyframe { FrameIndex = r.ReadUInt32() };
            int m = r.ReadUInt16();
            for (int j = 0; j < m; j++) kf.Entities.Add(ReadEntityFrame(r));
            room.Keyframes.Add(kf);
        }
    }

    private static void ReadSpikeTriggers(BinaryReader r, RoomBlock room)
    {
        // Each trigger is 7 bytes: UInt16 entity id, one segment byte and a UInt32 frame index.
        int n = r.ReadUInt16();
        for (int i = 0; i < n; i++)
            room.SpikeTriggers.Add(new SpikeTriggerEvent
            {
                EntityId = r.ReadUInt16(),
                SegmentIndex = r.ReadByte(),
                FrameIndex = r.ReadUInt32(),
            });
    }

    private static EntityFrame ReadEntityFrame(BinaryReader r)
    {
        var e = new EntityFrame
        {
            EntityId = r.ReadUInt16(),
            X = r.ReadSingle(),
            Y = r.ReadSingle(),
            Flags = r.ReadByte(),
            AnimIndex = r.ReadUInt16(),
            GfxMask = r.ReadByte(),
            Extra = r.ReadSingle(),
        };
        // The same flag bits as WriteEntityFrame decide whether the hair and tint bytes follow.
        // Without them those fields keep their defaults.
        if ((e.Flags & EntityFrame.FlagHasHair) != 0)
        {
            e.HairR = r.ReadByte();
            e.HairG = r.ReadByte();
            e.HairB = r.ReadByte();
        }
        if ((e.Flags & EntityFrame.FlagHasTint) != 0)
        {
            e.TintR = r.ReadByte();
            e.TintG = r.ReadByte();
            e.TintB = r.ReadByte();
        }
        return e;
    }

    /// <summary>
    /// One framed entry of a section list, with its payload fully read into memory so it can be
    /// parsed or skipped on its own.
    /// </summary>
    private readonly struct Section
    {
        public readonly byte Id;
        public readonly byte Version;
        public readonly byte[] Payload;

        public Section(byte id, byte version, byte[] payload)
        {
            Id = id;
            Version = version;
            Payload = payload;
        }

        /// <summary>
        /// Each call returns a new reader over a non-writable stream on the payload. Callers
        /// dispose it with using.
        /// </summary>
        public BinaryReader Open() => new BinaryReader(new MemoryStream(Payload, false), Encoding.UTF8);
    }

    // Frames a section list to its end byte, or to wherever the brotli stream
    // runs out. Hands out one section at a time.
    private static IEnumerable<Section> ReadSections(BinaryReader r, ReplayFile replay, string scope)
    {
        // C# does not allow yield return inside a try block that has a catch clause, so the frame
        // is read in the try into locals declared here, and the section is yielded after it.
        // Iteration is lazy, so degrades are recorded as the caller advances.
        while (true)
        {
            byte id;
            byte version;
            int len;
            byte[] payload;
            try
            {
                id = r.ReadByte();
                // A zero id ends this list normally, with no version or length after it.
                if (id == SectionEnd) yield break;
                version = r.ReadByte();
                len = r.ReadInt32();
                if (len is < 0 or > MaxSectionBytes)
                {
                    Degrade(replay, $"{scope}#{id}", $"length {len} out of range");
                    yield break;
                }
                // ReadBytes returns fewer bytes at the end of the stream rather than throwing,
                // which the length comparison below detects.
                payload = r.ReadBytes(len);
            }
            catch (EndOfStreamException)
            {
                // truncated file
                Degrade(replay, scope, "file truncated");
                yield break;
            }

            if (payload.Length != len)
            {
                Degrade(replay, $"{scope}#{id}", "file truncated mid section");
                yield break;
            }
            yield return new Section(id, version, payload);
        }
    }
}
