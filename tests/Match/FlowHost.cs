using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Navigation;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.UI;
using CelesteRanked.Tests.Generation;
using CelesteRanked.Tests.Replay;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace CelesteRanked.Tests.Match;

/// <summary>The module loaded as a ranked instance, so each flow test goes through the wiring of its Load.</summary>
[CollectionDefinition("Flows", DisableParallelization = true)]
public class FlowsCollection { }

/// <summary>
/// A game folder, the module loaded and initialized as a ranked instance (CELESTE_RANKED_INSTANCE=1) and its
/// client signed in to a scripted match server: the test pushes what the server sends (its payload records) and
/// reads what the client sent. Frames run the game loop through the hooks the module put on Engine.Update.
/// </summary>
public sealed class FlowHost : IDisposable
{
    private readonly string _oldGame = Everest.PathGame;
    private readonly string _game = Directory.CreateTempSubdirectory("ranked-flow-").FullName;
    private readonly HttpListener _listener = new();
    private WebSocket _socket;
    private readonly List<(string Type, JsonElement Payload)> _sent = [];
    public readonly CelesteRankedModule Module;

    /// <summary>What the server answers to "connect"; a test may change it before a reconnect.</summary>
    public S2C_ConnectedPayload Connected = new("player-1", "Me", 1000, "Bronze", "1", 10, 0, true, [], true, [], true, "Me",
        1, 1, 1, 60, null, null, null);

    /// <summary>A game with its window (headless), as the loop and the mod's window hooks need.</summary>
    private static readonly global::Celeste.Celeste Game = new();

    public FlowHost()
    {
        Everest.PathGame = _game;
        GenerationFixture.Ready();
        Engine.Instance = global::Celeste.Celeste.Instance = Game;
        Engine.Scene = null;
        ReplayHost.SwitchScene();

        int port = ReplayHost.FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Accept();
        Environment.SetEnvironmentVariable("CELESTE_RANKED_API_URL", $"http://127.0.0.1:{port}");
        Environment.SetEnvironmentVariable("CELESTE_RANKED_INSTANCE", "1");
        typeof(SteamLink).GetProperty(nameof(SteamLink.Token)).SetValue(null, "link-token");

        Module = CelesteRankedModule.Instance;
        Everest.Register(Module);
        Module.Load();
        Module.Initialize();
        WaitFor(() => CelesteRankedModule.Match.State == MatchState.Idle, "sign-in");
    }

    private async Task Accept()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch (Exception) { return; }
            if (!ctx.Request.IsWebSocketRequest)
            {
                // The HTTP endpoints (config, whitelists) have nothing here.
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                continue;
            }
            WebSocket ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            _socket = ws;
            _ = Read(ws);
        }
    }

    private async Task Read(WebSocket ws)
    {
        var buffer = new byte[1 << 20];
        while (ws.State == WebSocketState.Open)
        {
            WebSocketReceiveResult r;
            try { r = await ws.ReceiveAsync(buffer, default); } catch (Exception) { return; }
            if (r.MessageType != WebSocketMessageType.Text) continue;
            WsEnvelope env = WsSerializer.Deserialize(Encoding.UTF8.GetString(buffer, 0, r.Count));
            lock (_sent) _sent.Add((env.Type, env.Payload ?? default));
            if (env.Type == "connect") Push("connected", Connected);
        }
    }

    /// <summary>Sends a server message to the client, as the server frames it.</summary>
    public void Push<T>(string type, T payload) =>
        _socket.SendAsync(Encoding.UTF8.GetBytes(WsSerializer.Serialize(type, payload)), WebSocketMessageType.Text, true, default).Wait();

    /// <summary>Closes the connection from the server's side (the client reconnects after its backoff).</summary>
    public void Drop() => _socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "going away", default).Wait();

    /// <summary>The types the client sent, in order.</summary>
    public string[] SentTypes { get { lock (_sent) return _sent.Select(s => s.Type).ToArray(); } }

    /// <summary>Payloads of the client's messages of one type.</summary>
    public JsonElement[] Sent(string type) { lock (_sent) return _sent.Where(s => s.Type == type).Select(s => s.Payload).ToArray(); }

    /// <summary>Runs frames until the client has sent a message of this type (the count-th), and returns its payload.</summary>
    public JsonElement WaitSent(string type, int count = 1)
    {
        WaitFor(() => Sent(type).Length >= count, type);
        return Sent(type)[count - 1];
    }

    public static readonly MatchPreset Preset = new("Bronze", "1", "One", "Low", "Medium", "D4", 1, 1, 1);

    /// <summary>
    /// Queue, match.found (generation, ack), the map entered (match.ready with its rooms), match.start: the match
    /// live. Returns the map's rooms in route order.
    /// </summary>
    public string[] StartMatch(string matchId = "m-1")
    {
        MatchFsm match = CelesteRankedModule.Match;
        OverworldNavigation.EnterQueue();
        Assert.Equal(MatchState.Queuing, match.State);
        Assert.Equal(1000, WaitSent("queue.join").GetProperty("elo").GetInt32());
        Push("queue.joined", new S2C_QueueJoinedPayload(1));
        WaitFor(() => Engine.Scene is Level, "the waiting room");
        Assert.True(QLWaitingRoom.IsQueue(((Level)Engine.Scene).Session));

        Push("match.found", new S2C_MatchFoundPayload(matchId, "12345", Preset, Now + 10_000, new OpponentInfo("player-2", "Them", 1000, "Bronze", "1"), 1000));
        JsonElement ack = WaitSent("match.ack");
        Assert.Equal(MatchState.Generating, match.State);
        Assert.Equal(matchId, ack.GetProperty("matchId").GetString());
        Assert.Equal(MatchFsm.ComputeMapCode("12345", Preset), ack.GetProperty("reportedMapCode").GetString());

        // The map is entered 10 s after match.found: that wait is skipped.
        WaitFor(() => GenerationFlow.Instance.Ready, "the map");
        Set(match, nameof(MatchFsm.MatchFoundAt), DateTimeOffset.UtcNow.AddSeconds(-10));
        JsonElement ready = WaitSent("match.ready");
        Assert.Equal(MatchState.Countdown, match.State);
        Level level = (Level)Engine.Scene;
        string[] rooms = level.Session.MapData.Levels.Select(l => l.Name).ToArray();
        Assert.Equal(rooms, ready.GetProperty("rooms").EnumerateArray().Select(r => r.GetString()));

        Push("match.start", new S2C_MatchStartPayload(matchId, Now));
        WaitFor(() => match.State == MatchState.Active, "the race");
        // The start room is the first of the route and counts as entered.
        Assert.Equal(RankedSkippableRooms.Order[0], level.Session.Level);
        Assert.Equal(1, match.RoomsCompleted);
        return RankedSkippableRooms.Order.ToArray();
    }

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Moves the player onto a spawn of the room (no physics moves it here) and runs frames until the level is in it.</summary>
    public void EnterRoom(string room)
    {
        Level level = (Level)Engine.Scene;
        LevelData data = level.Session.MapData.Get(room);
        level.Tracker.GetEntity<Player>().Position = data.Spawns.Count > 0 ? data.Spawns[0] : data.Bounds.Center.ToVector2();
        WaitFor(() => !level.Transitioning && level.Session.Level == room, "room " + room);
    }

    /// <summary>Runs the route from the current room to the last one and touches its heart.</summary>
    public void RunToHeart(string[] rooms)
    {
        Level level = (Level)Engine.Scene;
        foreach (string room in rooms.SkipWhile(r => r != level.Session.Level).Skip(1)) EnterRoom(room);
        HeartGem heart = level.Tracker.GetEntity<HeartGem>();
        Assert.NotNull(heart);
        level.Tracker.GetEntity<Player>().Position = heart.Position;
        WaitFor(() => level.Completed, "the heart");
    }

    /// <summary>A line typed into the match chat, as Enter sends it.</summary>
    public static void Type(string line) =>
        typeof(MatchChat).GetMethod("SubmitMatch", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, [line]);

    private static readonly FieldInfo UpdateHooks = typeof(On.Monocle.Engine).GetField("_Update", BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>One frame of the game loop, through the hooks on Engine.Update (errors are thrown, not sent to the crash screen).</summary>
    public static void Frame() => On.HookChain.Invoke((Delegate)UpdateHooks.GetValue(null),
        (On.Monocle.Engine.orig_Update)((self, gt) => self.orig_Update(gt)), Engine.Instance, new GameTime(TimeSpan.Zero, TimeSpan.FromTicks(166667)));

    /// <summary>Runs frames until the condition holds.</summary>
    public static void WaitFor(Func<bool> done, string what, int seconds = 15)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
            Frame();
            Thread.Sleep(5);
        }
    }

    /// <summary>Sets a property with a private setter, as the FSM's own code would have.</summary>
    public static void Set(object target, string property, object value) => ReplayHost.Set(target, property, value);

    public void Dispose()
    {
        Module.Unload();
        Environment.SetEnvironmentVariable("CELESTE_RANKED_INSTANCE", null);
        Environment.SetEnvironmentVariable("CELESTE_RANKED_API_URL", null);
        typeof(CelesteRankedModule).GetProperty(nameof(CelesteRankedModule.IsRankedInstance)).SetValue(null, false);
        typeof(SteamLink).GetProperty(nameof(SteamLink.Token)).SetValue(null, null);
        Engine.Scene = null;
        ReplayHost.SwitchScene();
        _listener.Close();
        Everest.PathGame = _oldGame;
        try { Directory.Delete(_game, true); } catch (IOException) { }
    }
}
