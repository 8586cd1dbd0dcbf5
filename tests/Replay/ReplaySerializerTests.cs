/*
 * Builds a small replay in memory: one room with three frames of player, screen and entity data, a
 * keyframe, two events and one positioned sound. It checks that ReplaySerializer writes it and
 * reads it back unchanged, with no degraded sections. It also checks that a changed magic byte
 * makes Deserialize throw, and that a container version one above the supported one is already
 * refused by DeserializeHeader.
 */
using System.IO;
using System.Text;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using Xunit;

namespace CelesteRanked.Tests.Replay;

public class ReplaySerializerTests
{
    private static ReplayFile Sample()
    {
        var room = new RoomBlock { RoomIndex = 0, RoomName = "ranked/x/A/a-01", StartFrame = 0, Flags = { "door" } };
        room.Entities.Add(new EntityManifestEntry { EntityId = 1, TypeName = "Celeste.Player", SpawnX = 8, SpawnY = 16 });
        for (uint i = 0; i < 3; i++)
        {
            // X = i and Y = 2i for i from 0 to 2, so frame 2 has X 2 and Y 4. Every frame presses
            // Jump.
            room.PlayerFrames.Add(new PlayerFrame { X = i, Y = 2 * i, Dashes = 1, InputBitmask = (ushort)InputBit.Jump, Status = StatusBit.Alive });
            room.ScreenFrames.Add(ScreenFrame.Default);
            room.EntityFrames.Add([new EntityFrame
            {
                // The hair and tint flags are set together with their colour bytes, and the test
                // reads HairR, HairB, TintR and TintB back.
                EntityId = 1, X = i, Y = 5, AnimIndex = 0,
                Flags = 1 | EntityFrame.FlagHasHair | EntityFrame.FlagHasTint,
                HairR = 200, HairG = 10, HairB = 20, TintR = 1, TintG = 2, TintB = 3,
            }]);
        }
        room.Keyframes.Add(new Keyframe { FrameIndex = 0, Entities = { new EntityFrame { EntityId = 1, Flags = 1 } } });
        var file = new ReplayFile { PlayerId = "p1", RecordingId = "m1", MapSID = "ranked/x", Completed = true, TotalTimeSeconds = 0.05f };
        file.Participants.Add(new ReplayParticipant { PlayerId = "p1", Username = "Madeline" });
        file.Dependencies.Add(new ModDependency { Name = "CelesteRanked", Version = "1.0.0" });
        file.AnimationNames.Add("idle");
        file.Rooms.Add(room);
        file.Events.Add(new ReplayEvent { FrameIndex = 0, Type = ReplayEventType.RoomEnter, RoomIndex = 0 });
        file.Events.Add(new ReplayEvent { FrameIndex = 2, Type = ReplayEventType.Death, RoomIndex = 0 });
        // StopFrameIndex uses the largest uint, which must come back unchanged.
        file.Sfx.Add(new SfxEvent { FrameIndex = 1, SfxIndex = 0, HasPosition = 1, X = 4, Y = 5, StopFrameIndex = uint.MaxValue });
        return file;
    }

    [Fact]
    public void WrittenFileReadsBackEqual()
    {
        var back = ReplaySerializer.Deserialize(ReplaySerializer.Serialize(Sample()));

        Assert.Empty(back.DegradedSections);
        Assert.Equal(("p1", "m1", true), (back.PlayerId, back.RecordingId, back.Completed));
        Assert.Equal("Madeline", Assert.Single(back.Participants).Username);
        Assert.Equal("1.0.0", Assert.Single(back.Dependencies).Version);
        Assert.Equal([ReplayEventType.RoomEnter, ReplayEventType.Death], back.Events.Select(e => e.Type));
        Assert.Equal((4f, 5f, uint.MaxValue), (back.Sfx[0].X, back.Sfx[0].Y, back.Sfx[0].StopFrameIndex));
        var room = Assert.Single(back.Rooms);
        Assert.Equal(["door"], room.Flags);
        Assert.Equal([0f, 1f, 2f], room.PlayerFrames.Select(f => f.X));
        Assert.Equal((ushort)InputBit.Jump, room.PlayerFrames[2].InputBitmask);
        var e = room.EntityFrames[2].Single();
        Assert.Equal((2f, (byte)200, (byte)20, (byte)1, (byte)3), (e.X, e.HairR, e.HairB, e.TintR, e.TintB));
        Assert.Equal(1, room.Keyframes.Single().Entities.Single().EntityId);
    }

    [Fact]
    public void WrongMagicOrUnsupportedVersionIsRefused()
    {
        byte[] good = ReplaySerializer.Serialize(Sample());

        var badMagic = (byte[])good.Clone();
        // Changing the first byte breaks the magic, so the whole file is refused.
        badMagic[0] = (byte)'X';
        Assert.Throws<InvalidDataException>(() => ReplaySerializer.Deserialize(badMagic));

        var newer = (byte[])good.Clone();
        // The version is written as four bytes starting at offset 4, right after the magic.
        // Writing ContainerVersion + 1 there makes the header one version newer than supported,
        // and reading the header alone is enough to refuse it.
        BitConverter.GetBytes(ReplayMagic.ContainerVersion + 1).CopyTo(newer, 4);
        Assert.Throws<InvalidDataException>(() => ReplaySerializer.DeserializeHeader(newer));
    }
}
