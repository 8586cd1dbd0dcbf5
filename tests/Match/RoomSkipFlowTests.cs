/*
 * Checks the room-skip flow in a match: the opponent offers to skip a room, the local player
 * accepts in chat, and the server resolves it. Walking into the skipped room then lands the player
 * in the room after it. The skipped room is left out of the room count, the splits and the
 * room_complete reports.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Net;
using Monocle;
using Xunit;

namespace CelesteRanked.Tests.Match;

[Collection("Flows")]
public class RoomSkipFlowTests
{
    private static MatchFsm Fsm => CelesteRankedModule.Match;

    [Fact]
    public void AcceptedSkipWarpsPastTheRoomWithoutCountingIt()
    {
        using var host = new FlowHost();
        string[] rooms = host.StartMatch();
        string skipped = rooms[2];

        host.Push("match.skip_room_offered", new S2C_SkipRoomOfferedPayload("m-1", 1, skipped, "Them"));
        FlowHost.WaitFor(() => RoomSkip.PendingOfferRoom == skipped, "the offer");
        FlowHost.Type("/skip yes");
        Assert.True(host.WaitSent("match.skip_room_response").GetProperty("accept").GetBoolean());
        // Only the resolution marks the room as skipped; the acceptance alone does not.
        host.Push("match.skip_room_resolved", new S2C_SkipRoomResolvedPayload("m-1", 1, skipped, true, false));
        FlowHost.WaitFor(() => RoomSkip.IsSkipped(skipped), "the resolution");

        host.EnterRoom(rooms[1]);
        // Walking on into the skipped room lands in the one after it.
        Level level = (Level)Engine.Scene;
        LevelData data = level.Session.MapData.Get(skipped);
        // Moving the player onto the skipped room's first spawn walks them into that room, which
        // the skip turns into a warp.
        level.Tracker.GetEntity<Player>().Position = data.Spawns[0];
        FlowHost.WaitFor(() => !level.Transitioning && level.Session.Level == rooms[3], "the warp");
        // Ten more frames confirm that the player stays in rooms[3] and is not sent back.
        for (int i = 0; i < 10; i++) FlowHost.Frame();
        Assert.Equal(rooms[3], level.Session.Level);

        // Start, rooms[1] and rooms[3]: the skipped room is neither counted, split nor reported; rooms[1] is.
        Assert.Equal(3, Fsm.RoomsCompleted);
        Assert.Equal([rooms[0], rooms[1]], Fsm.RoomSplits.Select(s => s.RoomName));
        string[] reported = host.Sent("match.room_complete")
            .Select(p => p.TryGetProperty("completedRoom", out var room) ? room.GetString() : null).Where(r => r != null).ToArray();
        Assert.Equal([rooms[0], rooms[1]], reported);
    }
}
