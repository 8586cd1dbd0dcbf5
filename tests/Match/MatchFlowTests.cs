/*
 * Walks ranked matches through FlowHost from the match start to the results, checking both the
 * MatchFsm state and every message the client sends. The cases cover room progress and the final
 * result, and a drop in the middle of a race that resumes on reconnect with its queued report.
 * They also cover a drop while queued, which shows a notice that blocks input, and a draw offered
 * by the opponent and accepted in chat.
 */
using System;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Navigation;
using Celeste.Mod.CelesteRanked.Net;
using Monocle;
using Xunit;

namespace CelesteRanked.Tests.Match;

[Collection("Flows")]
public class MatchFlowTests
{
    private static MatchFsm Fsm => CelesteRankedModule.Match;

    [Fact]
    public void MatchRunsFromFoundToResults()
    {
        using var host = new FlowHost();
        string[] rooms = host.StartMatch();

        // Each room entered for the first time counts, and the room left is reported as completed.
        host.EnterRoom(rooms[1]);
        var progress = host.WaitSent("match.room_complete");
        // Index 2 counts the start room plus the room just entered, since rooms are numbered from
        // one.
        Assert.Equal(2, progress.GetProperty("roomIndex").GetInt32());
        Assert.Equal(rooms[0], progress.GetProperty("completedRoom").GetString());
        host.EnterRoom(rooms[2]);
        // WaitSent with 2 waits for the second room_complete, which reports rooms[1].
        Assert.Equal(rooms[1], host.WaitSent("match.room_complete", 2).GetProperty("completedRoom").GetString());
        Assert.Equal(3, Fsm.RoomsCompleted);

        // The heart ends the run: the result goes out and the match waits for the server's verdict.
        host.RunToHeart(rooms);
        var result = host.WaitSent("match.result");
        // Once the result is sent, the match stays in Finishing until match.over arrives.
        Assert.Equal(MatchState.Finishing, Fsm.State);
        Assert.Equal("m-1", result.GetProperty("matchId").GetString());
        Assert.Equal(Fsm.MapCode, result.GetProperty("reportedMapCode").GetString());
        // The result reports the total room count, the last room as completed, the final time and
        // the map code the client computed.
        Assert.Equal(rooms.Length, result.GetProperty("rooms").GetInt32());
        Assert.Equal(rooms[^1], result.GetProperty("completedRoom").GetString());
        Assert.Equal(Fsm.FinalTimeMs, result.GetProperty("timeMs").GetInt64());

        // The 1016 in match.over is what PlayerElo shows once the match reaches Results.
        host.Push("match.over", new S2C_MatchOverPayload("m-1", "player-1", "finish", false, 16, 1016, "Bronze", "1", 9, -16, 984, null, Fsm.MapCode));
        FlowHost.WaitFor(() => Fsm.State == MatchState.Results, "the results");
        Assert.Equal(1016, Fsm.PlayerElo);
    }

    [Fact]
    public void RaceSurvivesADisconnectAndResumesOnReconnect()
    {
        using var host = new FlowHost();
        string[] rooms = host.StartMatch();
        host.EnterRoom(rooms[1]);
        host.WaitSent("match.room_complete");

        // Dropping the connection during the race marks the match as interrupted mid-match, but
        // racing goes on.
        host.Drop();
        FlowHost.WaitFor(() => Fsm.State == MatchState.Disconnected, "the drop");
        Assert.True(Fsm.WasMidMatchWhenDisconnected);
        Assert.True(Fsm.IsRacing);

        // Still racing while away: the room counts, and its report waits for the connection.
        host.EnterRoom(rooms[2]);
        // The room is counted locally at once, even though its room_complete cannot be sent yet.
        Assert.Equal(3, Fsm.RoomsCompleted);

        // The server still has the match: the client names it and comes back into the race.
        host.Connected = host.Connected with { ActiveMatchId = "m-1" };
        // The reconnect's connect is the second one sent, and it names the match the client was
        // in.
        var connect = host.WaitSent("connect", 2);
        Assert.Equal("m-1", connect.GetProperty("knownMatchId").GetString());
        FlowHost.WaitFor(() => Fsm.State == MatchState.Active, "the reconnect", 20);
        Assert.False(Fsm.WasMidMatchWhenDisconnected);
        // The queued report goes out after the reconnect with roomIndex 3, completing rooms[1].
        var queued = host.WaitSent("match.room_complete", 2);
        Assert.Equal(3, queued.GetProperty("roomIndex").GetInt32());
        Assert.Equal(rooms[1], queued.GetProperty("completedRoom").GetString());
        string[] sent = host.SentTypes;
        // The queued report must come after the last connect, which shows it was held until the
        // connection came back.
        Assert.True(Array.LastIndexOf(sent, "connect") < Array.LastIndexOf(sent, "match.room_complete"));
    }

    [Fact]
    public void AQueueDropShowsTheDisconnectNotice()
    {
        using var host = new FlowHost();
        // Joins the queue, then drops the connection before any match is found.
        OverworldNavigation.EnterQueue();
        host.WaitSent("queue.join");
        host.Drop();
        FlowHost.WaitFor(() => Fsm.State == MatchState.Disconnected, "the drop");
        // The notice blocks the game's input until the exit its confirm makes.
        Assert.True(MInput.Disabled);
        // Confirming the notice returns true, and the exit it starts enables input again.
        Assert.True(Fsm.ConfirmDisconnectExit());
        FlowHost.WaitFor(() => !MInput.Disabled, "the notice gone");
    }

    [Fact]
    public void DrawOfferedAndAcceptedEndsTheMatchDrawn()
    {
        using var host = new FlowHost();
        host.StartMatch();

        host.Push("match.draw_offered", new S2C_DrawOfferedPayload("m-1"));
        FlowHost.WaitFor(() => Fsm.DrawOfferState == DrawOfferState.ReceivedFromOpponent, "the offer");
        // The offer is shown as a system chat line.
        Assert.Contains(Fsm.RecentChatMessages, m => m.IsSystem && m.Text.Contains("offered a draw"));

        // Typing /accept in chat answers the offer with accept set to true; the offer state clears
        // and the match stays Active.
        FlowHost.Type("/accept");
        var response = host.WaitSent("match.draw_response");
        Assert.Equal("m-1", response.GetProperty("matchId").GetString());
        Assert.True(response.GetProperty("accept").GetBoolean());
        Assert.Equal(DrawOfferState.None, Fsm.DrawOfferState);
        Assert.Equal(MatchState.Active, Fsm.State);

        host.Push("match.over", new S2C_MatchOverPayload("m-1", null, "draw", false, 0, 1000, "Bronze", "1", 10, 0, 1000, null, Fsm.MapCode));
        FlowHost.WaitFor(() => Fsm.State == MatchState.Results, "the results");
        // A drawn match never sends match.result.
        Assert.Empty(host.Sent("match.result"));
    }
}
