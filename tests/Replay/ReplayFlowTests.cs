/*
 * Drives the replay recorder and player through real levels in the game folder that ReplayHost
 * provides. The tests cover the file round trip, seeking and stepping, a ghost that arrives early,
 * dark-room transitions with the clock stopped, held uploads, and downloads. RecordRun makes the
 * same calls the game would, in order: StartRecording, one OnFrameEnd per frame, OnDeath and then
 * OnRoomLoad after the respawn, OnRoomLoad after a teleport, and finally StopRecording. The
 * recorder, player, SfxRecorder and TransitionFrames are static, so each test stops or unloads
 * them in finally blocks. The GameFolder collection keeps these tests from running alongside
 * others that set Everest.PathGame.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Celeste;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.Replay;
using Celeste.Mod.CelesteRanked.Replay.Playback;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace CelesteRanked.Tests.Replay;

[Collection("GameFolder")]
public class ReplayFlowTests : IClassFixture<ReplayHost>
{
    /// <summary>
    /// Everest.PathGame is static, so every test instance points it back at the host's game folder.
    /// </summary>
    public ReplayFlowTests(ReplayHost host) => Celeste.Mod.Everest.PathGame = host.Game;

    /// <summary>One frame as the game runs it: the player moves, the level updates, the recorder captures.</summary>
    private static void Frame(Level level, float dx)
    {
        Player player = level.Tracker.GetEntity<Player>();
        // The player is moved before Update, so the frame captured afterwards holds the new X.
        player.X += dx;
        level.Update();
        // Captures the state after the update; each call appends one frame to the current room
        // block.
        ReplayRecorder.OnFrameEnd(level, player);
    }

    /// <summary>Room a-00 for 4 frames (a jump sound on the second), a death and the respawn for 3, then room a-01 for 3 frames.</summary>
    private static ReplayFile RecordRun()
    {
        Level level = ReplayHost.Enter("a-00");
        ReplayRecorder.StartRecording(level, "p1", "Madeline", "m1");
        for (int i = 0; i < 4; i++)
        {
            // The jump sound plays on frame index 1, so a single sound event is stored at frame 1.
            if (i == 1) Audio.Play("event:/char/madeline/jump", level.Tracker.GetEntity<Player>().Position);
            Frame(level, 2);
        }

        Player player = level.Tracker.GetEntity<Player>();
        player.Die(Vector2.Zero);
        // Reported before the reload, so the death takes the running frame count, 4, as its index.
        ReplayRecorder.OnDeath();
        level.Reload();
        level.Entities.UpdateLists();
        // Each room load is reported so the recorder opens a new block. The reload repeats a-00,
        // which gives two a-00 blocks.
        ReplayRecorder.OnRoomLoad(level);
        for (int i = 0; i < 3; i++) Frame(level, 1);

        level.TeleportTo(level.Tracker.GetEntity<Player>(), "a-01", Player.IntroTypes.Respawn);
        level.Entities.UpdateLists();
        ReplayRecorder.OnRoomLoad(level);
        for (int i = 0; i < 3; i++) Frame(level, 1);
        // completed: true becomes the file's Completed flag.
        return ReplayRecorder.StopRecording(completed: true);
    }

    [Fact]
    public void RecordedRunReadsBackAndSeeksBackToTheStart()
    {
        // SfxRecorder is active only around the run and is unloaded in finally, so no other test
        // records sounds.
        SfxRecorder.Load();
        ReplayFile recorded;
        try { recorded = RecordRun(); }
        finally { SfxRecorder.Unload(); }
        Assert.False(ReplayRecorder.IsRecording);
        // Three room enters (start, respawn, a-01) with the death between the first two; the
        // single room exit comes last.
        Assert.Equal([ReplayEventType.RoomEnter, ReplayEventType.Death, ReplayEventType.RoomEnter, ReplayEventType.RoomEnter, ReplayEventType.RoomExit],
            recorded.Events.Select(e => e.Type));

        ReplayFile file = ReplaySerializer.Deserialize(ReplaySerializer.Serialize(recorded));
        Assert.Empty(file.DegradedSections);
        Assert.Equal(("Celeste/1-ForsakenCity", "m1", true), (file.MapSID, file.RecordingId, file.Completed));
        Assert.Equal(["a-00", "a-00", "a-01"], file.Rooms.Select(r => r.RoomName));
        // 4 + 3 + 3 frames, 10 in all, which is the LengthFrames value checked below.
        Assert.Equal([4, 3, 3], file.Rooms.Select(r => r.PlayerFrames.Count));
        Assert.Equal(recorded.Rooms[0].PlayerFrames.Select(f => f.X), file.Rooms[0].PlayerFrames.Select(f => f.X));
        Assert.Equal(4u, file.Events.Single(e => e.Type == ReplayEventType.Death).FrameIndex);
        SfxEvent jump = Assert.Single(file.Sfx);
        // SfxIndex points into the SfxNames table, so the sound's name is looked up there.
        Assert.Equal((1u, "event:/char/madeline/jump"), (jump.FrameIndex, file.SfxNames[jump.SfxIndex]));

        try
        {
            // Playback is started first; OnRoomLoad then ties it to the level that was loaded.
            ReplayPlayer.StartPlayback(file);
            Level level = ReplayHost.Load();
            ReplayPlayer.OnRoomLoad(level);
            Assert.True(ReplayPlayer.IsPlaying);
            Assert.Equal(10u, ReplayPlayer.LengthFrames);

            // Each OnFrameEnd moves the cursor one frame, from 0 to 3; frame 3 is the fourth frame
            // of the first block.
            for (int i = 0; i < 3; i++) ReplayPlayer.OnFrameEnd(level, null);
            Assert.Equal(3u, ReplayPlayer.CursorFrame);
            Assert.Equal(file.Rooms[0].PlayerFrames[3].X, ReplayPlayer.CurrentPlayerFrame.X);

            // Five seconds back from frame 3 lands on the first frame, not the last.
            ReplayPlayer.SeekBackward();
            Assert.Equal(0u, ReplayPlayer.CursorFrame);
            Assert.Equal(file.Rooms[0].PlayerFrames[0].X, ReplayPlayer.CurrentPlayerFrame.X);

            ReplayPlayer.StepForwardOneFrame(level);
            Assert.Equal(1u, ReplayPlayer.CursorFrame);
            ReplayPlayer.StepBackOneFrame(level);
            // A second step back from 0 stays at 0, so stepping does not wrap to the end.
            ReplayPlayer.StepBackOneFrame(level);
            Assert.Equal(0u, ReplayPlayer.CursorFrame);
        }
        finally
        {
            ReplayPlayer.StopPlayback();
        }
    }

    /// <summary>A ghost that arrives while the map is still being looked up waits, and joins the playback that Launch starts.</summary>
    [Fact]
    public void GhostArrivingDuringTheMapLookupJoinsThePlaybackLaunchStarts()
    {
        // SfxRecorder is not loaded here, so this run has no sounds; it serves as both players'
        // replay.
        ReplayFile run = RecordRun();
        var flow = new WatchReplayFlow(new ReplayFetcher(), () => { });
        // The map code still has to be looked up, so the flow waits instead of starting playback.
        flow.Watch("m5", "CR-LOOKUP", "p1", "Madeline", [("p2", "Badeline")], null);
        Assert.True(flow.IsWaiting);
        flow.OnReplayReady("m5", "p1", run);
        flow.OnReplayReady("m5", "p2", run);
        // While the flow waits, neither replay has started playback, so no ghost exists yet.
        Assert.Equal(0, ReplayPlayer.GhostCount);

        try
        {
            flow.Launch();
            // Launch plays p1's run and adds the other player as the only ghost, keyed by p2 with
            // that player's label.
            Assert.Equal(("p2", "Badeline"), (ReplayPlayer.Ghosts.Single().Path, ReplayPlayer.Ghosts.Single().Label));
        }
        finally
        {
            ReplayPlayer.StopPlayback();
        }
    }

    /// <summary>A move into a dark room while the game's clock stands still can't be counted: it is marked so, and the game goes on.</summary>
    [Fact]
    public async Task DarkRoomTransitionWithTheClockStoppedIsMarkedUncounted()
    {
        Level level = ReplayHost.Enter("a-00");
        LevelData next = level.Session.MapData.Get("a-01");
        // TransitionFrames is loaded only for this test and unloaded in finally.
        TransitionFrames.Load();
        next.Dark = true;
        // With DeltaTime at zero the game clock stands still, so time-based steps of the
        // transition cannot advance.
        Engine.DeltaTime = 0f;
        try
        {
            // Run on another task with a ten-second limit, so a stalled transition fails the test
            // instead of hanging it.
            await Task.Run(() => level.TransitionTo(next, Vector2.UnitX)).WaitAsync(TimeSpan.FromSeconds(10));
            // int.MaxValue is the value that marks a transition as uncounted.
            Assert.Equal(int.MaxValue, TransitionFrames.Remaining);
        }
        finally
        {
            // DeltaTime goes back to the fixed one-sixtieth step. Dark is cleared because this
            // LevelData belongs to the shared map.
            Engine.DeltaTime = 1 / 60f;
            next.Dark = false;
            TransitionFrames.Unload();
        }
    }

    [Fact]
    public void PendingUploadIsHeldSentOnItsUrlAndRemoved()
    {
        Level level = ReplayHost.Enter("a-00");
        // The match id contains a colon, which the held file's name must escape.
        ReplayRecorder.StartRecording(level, "p1", "Madeline", "m:2");
        Frame(level, 1);
        // Finishing the match holds the file in the pending-uploads folder before any upload URL
        // exists.
        ReplayManager.FinishMatchRecording("m:2", forfeit: false);

        // ":" is escaped as "%3A" in the file name, yet PendingMatchIds still gives back "m:2".
        string held = Path.Combine(PendingReplayUploads.Dir, "m%3A2.clrp");
        Assert.True(File.Exists(held));
        byte[] bytes = File.ReadAllBytes(held);
        Assert.Equal(["m:2"], PendingReplayUploads.PendingMatchIds());
        Assert.True(ReplaySerializer.Deserialize(bytes).Completed);

        // An HttpListener on a free local port plays the part of the storage server.
        int port = ReplayHost.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task<HttpListenerContext> request = listener.GetContextAsync();

        // Receiving the upload URL triggers a PUT of the held bytes to that URL.
        ReplayManager.OnReplayUploadUrl(new S2C_ReplayUploadUrlPayload("m:2", "clrp", $"http://127.0.0.1:{port}/replays/r1", "r1"));
        Assert.True(request.Wait(TimeSpan.FromSeconds(10)));
        HttpListenerContext ctx = request.Result;
        var body = new MemoryStream();
        ctx.Request.InputStream.CopyTo(body);
        Assert.Equal(("PUT", "/replays/r1", "application/octet-stream"), (ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath, ctx.Request.ContentType));
        Assert.Equal(bytes, body.ToArray());
        // While the server has not answered, the held file is still on disk.
        Assert.True(File.Exists(held));
        ctx.Response.StatusCode = 200;
        ctx.Response.Close();

        // The file is removed only after the 200 response, and asynchronously, so the test polls
        // for it.
        ReplayHost.WaitFor(() => !File.Exists(held), "the held replay to be removed");
        Assert.Empty(PendingReplayUploads.PendingMatchIds());
    }

    [Fact]
    public void DownloadLandsInOtherReplaysUnderTheNameItBuilds()
    {
        var sent = new ReplayFile { PlayerId = "p2", RecordingId = "m3", MapSID = "Celeste/1-ForsakenCity" };
        sent.Participants.Add(new ReplayParticipant { PlayerId = "p2", Username = "Badeline" });
        byte[] bytes = ReplaySerializer.Serialize(sent);

        int port = ReplayHost.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The listener answers exactly one request, with the serialized replay as its body.
        _ = listener.GetContextAsync().ContinueWith(t =>
        {
            t.Result.Response.ContentType = "application/octet-stream";
            t.Result.Response.OutputStream.Write(bytes);
            t.Result.Response.Close();
        });

        ReplayFile ready = null;
        var fetcher = new ReplayFetcher();
        fetcher.OnReplayReady += (matchId, playerId, file) => ready = file;
        Celeste.Mod.MainThreadHelper.Update();
        long completedAt = new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
        // persist: true asks the fetcher to save the download to disk. The username contains a
        // slash, which the file name must not keep.
        fetcher.RequestReplay("m3", "p2", persist: true, username: "Bade/line", mapCode: "CR-ABCDEFGH", completedAtMs: completedAt);
        fetcher.OnReplayDownloadUrl(new S2C_ReplayDownloadUrlPayload("m3", "p2", $"http://127.0.0.1:{port}/replays/m3-p2"));
        ReplayHost.WaitFor(() => ready != null, "the downloaded replay");

        // The folder name is the completion time in local time, formatted as in the pattern,
        // followed by the map code.
        string folder = DateTimeOffset.FromUnixTimeMilliseconds(completedAt).LocalDateTime.ToString("yyyy-MM-dd_HH-mm-ss") + "_CR-ABCDEFGH";
        // The "/" in the username becomes "_" in the file name, while the participant inside the
        // file keeps its own name.
        string path = Path.Combine(ReplayFiles.RootFor(ReplayFiles.OtherReplaysFolder), folder, "Bade_line.clrp");
        Assert.True(File.Exists(path));
        Assert.Equal("Badeline", ReplaySerializer.Deserialize(File.ReadAllBytes(path)).Participants.Single().Username);
        Assert.Equal("m3", ready.RecordingId);
        // HasLocalReplay finds the file using the same arguments that built its path.
        Assert.True(ReplayManager.HasLocalReplay("m3", "p2", "Bade/line", "CR-ABCDEFGH", completedAt));
    }
}
