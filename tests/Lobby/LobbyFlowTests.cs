/*
 * Drives the lobby client end to end against FlowHost's scripted server: the test pushes server
 * messages, runs game frames until the lobby FSM reaches each stage, and checks what the client
 * sent back. EnterMap is the step shared by every map: it pushes lobby.generating, waits for the
 * build, cuts the lead-in, and returns the route once map_ready reports the entered level's rooms.
 * The single test joins a lobby and races map 0 to the heart behind a faster host. It then takes
 * the map-over results and the next-map countdown, and enters map 1 to check that per-map state
 * starts over.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Navigation;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.UI;
using CelesteRanked.Tests.Match;
using Monocle;
using Xunit;

namespace CelesteRanked.Tests.Lobby;

/// <summary>
/// The Flows collection runs one test at a time, since the module, Engine.Scene and the hooks are
/// static state every flow test shares.
/// </summary>
[Collection("Flows")]
public class LobbyFlowTests
{
    private static LobbyFsm Fsm => CelesteRankedModule.Lobby;

    /// <summary>
    /// The joined lobby state and every generating payload carry this one record, so the lobby and
    /// its maps agree on settings.
    /// </summary>
    private static readonly LobbyMapSettings Settings = new(false, null, "Bronze", "1", "One", "Low", null, "ranked_maps", null, null, null, true);

    /// <summary>
    /// The map number and label come from the index: index 1 gives number 2 and label "Map 2",
    /// which the second map's check expects.
    /// </summary>
    private static S2C_LobbyGeneratingPayload Generating(int mapIndex, string seed) =>
        new("l-1", mapIndex, mapIndex + 1, "Map " + (mapIndex + 1), seed, MatchFsmCode(seed), "Bronze", "1", "One", "Low", "Medium", "D4", 1, 1, 1,
            Settings, ReadyBy: FlowHost.Now + 30_000);

    /// <summary>
    /// The code is derived from the seed with FlowHost's preset, the same way the match flow
    /// computes it.
    /// </summary>
    private static string MatchFsmCode(string seed) => Celeste.Mod.CelesteRanked.Match.MatchFsm.ComputeMapCode(seed, FlowHost.Preset);

    /// <summary>lobby.generating to the map entered: the build, the entry (its lead-in skipped) and map_ready with the rooms.</summary>
    private static string[] EnterMap(FlowHost host, int mapIndex, string seed)
    {
        // A map without a lead-in may be built and entered in the frame that applies the message, so the
        // Generating stage is seen as the FSM announces it, not between frames.
        bool generating = false;
        // The flag is OR-ed so it stays set once seen, even if the stage has moved past Generating
        // before the wait checks it.
        Action seen = () => generating |= Fsm.Stage == LobbyFsm.RaceStage.Generating && Fsm.CurrentMapIndex == mapIndex;
        Fsm.Changed += seen;
        host.Push("lobby.generating", Generating(mapIndex, seed));
        FlowHost.WaitFor(() => generating, "generating " + mapIndex);
        Fsm.Changed -= seen;
        Assert.Equal(seed, Fsm.CurrentMapSeed);
        // The first map waits a lead-in before it is entered: that wait is skipped.
        FlowHost.WaitFor(() => GenerationFlow.Instance.LobbyEnterPending || host.Sent("lobby.map_ready").Length > mapIndex, "the build");
        // A zero entry time is already past, so the next frame enters the map instead of waiting
        // out the lead-in.
        FlowHost.Set(Fsm, nameof(LobbyFsm.EnterAtMs), 0L);
        // Sent keeps every earlier map_ready, so map index 1 waits for the second one, not the
        // first.
        var ready = host.WaitSent("lobby.map_ready", mapIndex + 1);
        Assert.Equal(LobbyFsm.RaceStage.Countdown, Fsm.Stage);
        Assert.True(Fsm.PlayerHeld);
        Level level = (Level)Engine.Scene;
        Assert.Equal(level.Session.MapData.Levels.Select(l => l.Name), ready.GetProperty("rooms").EnumerateArray().Select(r => r.GetString()));
        Assert.Equal("l-1", ready.GetProperty("lobbyId").GetString());
        // The route order is returned, not the level's list order; rooms[0] is the start room.
        return RankedSkippableRooms.Order.ToArray();
    }

    [Fact]
    public void LobbyRunsFromJoinThroughAMapToTheNext()
    {
        using var host = new FlowHost();
        CelesteRankedModule.Client.SendLobbyJoin("RM-ABCDE");
        Assert.Equal("RM-ABCDE", host.WaitSent("lobby.join").GetProperty("code").GetString());
        host.Push("lobby.joined", new S2C_LobbyJoinedPayload(new LobbyState("l-1", "RM-ABCDE", "code_only", "waiting", "player-2", "ranked_maps",
            Settings, "first_finish", null, true, 8, "points", 1, 0,
            [new LobbyParticipantInfo("player-2", "Host", true), new LobbyParticipantInfo("player-1", "Me", false)], [], [])));
        FlowHost.WaitFor(() => Fsm.InLobby && Engine.Scene is Level, "the lobby room");
        Assert.Equal("l-1", Fsm.LobbyId);
        Assert.False(Fsm.IsHost);
        Assert.True(QLWaitingRoom.IsLobby(((Level)Engine.Scene).Session));

        string[] rooms = EnterMap(host, 0, "777");
        host.Push("lobby.countdown_start", new S2C_LobbyCountdownStartPayload("l-1", FlowHost.Now));
        FlowHost.WaitFor(() => Fsm.Stage == LobbyFsm.RaceStage.Active, "the race");
        // The start room counts as completed as soon as the race goes live, before the player
        // moves.
        Assert.Equal(1, Fsm.RoomsCompleted);
        Assert.Equal("l-1", host.WaitSent("lobby.control").GetProperty("lobbyId").GetString());

        host.EnterRoom(rooms[1]);
        var progress = host.WaitSent("lobby.room_complete");
        Assert.Equal(rooms[1], progress.GetProperty("roomName").GetString());
        // The index is one-based: entering rooms[1] reports 2, together with the room just left.
        Assert.Equal(2, progress.GetProperty("roomIndex").GetInt32());
        Assert.Equal(rooms[0], progress.GetProperty("completedRoom").GetString());

        // The host finishes first, in 1 ms.
        host.Push("lobby.player_finished", new S2C_LobbyPlayerFinishedPayload("l-1", "player-2", 1));
        // The host's 1 ms finish must be recorded before the local finish, or the standings below
        // would have only one row.
        FlowHost.WaitFor(() => Fsm.Progress.ContainsKey("player-2"), "the host's finish");
        host.RunToHeart(rooms);
        var finish = host.WaitSent("lobby.finish");
        Assert.Equal(Fsm.LocalFinishTimeMs, finish.GetProperty("timeMs").GetInt64());
        Assert.True(Fsm.LevelFrozen);
        // Both finished: the standings rank the faster finish first.
        var standings = (IList)typeof(LobbyHud).GetMethod("BuildStandingsRows", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, [Fsm, 0]);
        // The host's 1 ms beats any local time, so the host ranks first.
        Assert.Equal(["Host", "Me"], standings.Cast<object>().Select(r => r.GetType().GetProperty("Username").GetValue(r)));

        host.Push("lobby.map_over", new S2C_LobbyMapOverPayload("l-1", 0, "Map 1", false, false,
            [new LobbyMapResultEntry("player-1", "Me", 2, Fsm.LocalFinishTimeMs, 0, 0, 2), new LobbyMapResultEntry("player-2", "Host", 1, 1, 0, 0, 3)]));
        FlowHost.WaitFor(() => Fsm.Stage == LobbyFsm.RaceStage.MapOver, "the map over");
        // Cumulative points come straight from the local player's map_over entry.
        Assert.Equal(2, Fsm.CumulativePoints["player-1"]);
        Assert.Single(Fsm.MapHistory);

        long deadline = FlowHost.Now + 10_000;
        host.Push("lobby.next_map_countdown", new S2C_LobbyNextMapCountdownPayload("l-1", deadline));
        FlowHost.WaitFor(() => Fsm.NextMapDeadlineMs == deadline, "the next-map countdown");

        // The next map starts from scratch: its own build, entry and countdown.
        EnterMap(host, 1, "778");
        Assert.Equal("Map 2", Fsm.CurrentMapLabel);
        // Per-map state resets: the previous finish and the frozen level do not carry into map 2.
        Assert.False(Fsm.LocalFinished);
        host.Push("lobby.countdown_start", new S2C_LobbyCountdownStartPayload("l-1", FlowHost.Now));
        FlowHost.WaitFor(() => Fsm.Stage == LobbyFsm.RaceStage.Active, "the second race");
        Assert.Equal(1, Fsm.RoomsCompleted);
        Assert.False(Fsm.LevelFrozen);
    }
}
