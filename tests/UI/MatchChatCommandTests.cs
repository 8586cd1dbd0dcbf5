/*
 * Runs lobby chat from the typed line all the way to the wire. A loopback WebSocket server stands
 * in for the game server, the real RankedClient signs in to it, and the module's static Client,
 * Match and Lobby slots are filled by reflection before the connected payload and a lobby state
 * are fed in directly. Say writes text into MatchChat's private compose buffer and calls Submit.
 * Next then takes the following message that the server kept, so each assertion sees what a chat
 * line became. The constructor blocks until sign-in, and Dispose empties the static slots again
 * for the other tests in the collection.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.UI;
using CelesteRanked.Tests.Mods;
using Xunit;

namespace CelesteRanked.Tests.UI;

/// <summary>Chat typed in a lobby, through MatchChat and the real client, to what a server receives.</summary>
[Collection("GameFolder")]
public class MatchChatCommandTests : IClassFixture<ModsFolder>, IDisposable
{
    /// <summary>
    /// Flags for the private static members of MatchChat.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;

    /// <summary>
    /// The same payload answers the client's connect and is passed to HandleConnected, so the
    /// client and the match both treat "me" as the local player.
    /// </summary>
    private static readonly S2C_ConnectedPayload Connected = new("me", "Madeline", 1000, "Silver", "2", null, 0, true, [], true, [], true,
        null, 1, 1, 1, 30, null, null, null);

    /// <summary>One WebSocket connection on 127.0.0.1: answers connect with connected and keeps everything else.</summary>
    private sealed class FakeServer : IDisposable
    {
        private readonly HttpListener _http = new();
        public readonly BlockingCollection<(string Type, JsonElement Payload)> Received = new();
        public readonly string Url;

        public FakeServer()
        {
            // Binding to port 0 lets the operating system pick a free port. The probe is stopped
            // so that HttpListener can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _http.Prefixes.Add($"http://127.0.0.1:{port}/");
            _http.Start();
            Url = $"ws://127.0.0.1:{port}/ws";
            // Serve runs in the background for the life of the server. It awaits GetContextAsync
            // only once, so it accepts a single connection.
            _ = Task.Run(Serve);
        }

        private async Task Serve()
        {
            var ws = (await (await _http.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[65536];
            while (ws.State == WebSocketState.Open)
            {
                // A message can arrive in several frames, so fragments are appended until
                // EndOfMessage.
                using var message = new MemoryStream();
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                    message.Write(buffer, 0, r.Count);
                } while (!r.EndOfMessage);
                // Binary and close frames are skipped. After a close the socket state changes and
                // the loop ends.
                if (r.MessageType != WebSocketMessageType.Text) continue;
                using var doc = JsonDocument.Parse(message.ToArray());
                string type = doc.RootElement.GetProperty("type").GetString();
                // The server answers connect itself and drops mods.hashes and heartbeat, so
                // Received holds only the messages the tests trigger.
                if (type == "connect")
                    await ws.SendAsync(Encoding.UTF8.GetBytes(WsSerializer.Serialize("connected", Connected)), WebSocketMessageType.Text, true, CancellationToken.None);
                else if (type is not ("mods.hashes" or "heartbeat"))
                    Received.Add((type, doc.RootElement.GetProperty("payload").Clone()));
            }
        }

        public void Dispose() => _http.Close();
    }

    private readonly FakeServer _server = new();
    private readonly RankedClient _client = new();

    public MatchChatCommandTests(ModsFolder game)
    {
        Celeste.Mod.Everest.PathGame = game.Game;
        // A module instance is created only to load settings, with metadata that names it
        // CelesteRanked.
        new CelesteRankedModule { Metadata = new Celeste.Mod.EverestModuleMetadata { Name = "CelesteRanked", VersionString = "1.0.0" } }.LoadSettings();
        SetModule("Client", _client);
        SetModule("Match", new MatchFsm());
        SetModule("Lobby", new LobbyFsm());
        _client.Start(_server.Url, () => "00", "1.0.0", []);
        // Polls every 10 ms until the client is signed in, and fails the test after 10 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!_client.IsAuthenticated)
        {
            Assert.True(DateTime.UtcNow < deadline, "the client never signed in");
            Thread.Sleep(10);
        }
        CelesteRankedModule.Match.HandleConnected(Connected);
        // The lobby "L1" holds the local "me" and "p2" shown as Badeline. The chat and ban
        // commands below resolve against these entries.
        CelesteRankedModule.Lobby.HandleLobbyJoined(new S2C_LobbyJoinedPayload(new LobbyState("L1", "RM-ABCD", "code_only", "waiting", "me",
            "ranked_maps", new LobbyMapSettings(false, null, "Silver", "2", "One", "None", null, null, null, null, null, null), "first_finish", null, true, 8, "points", 1, 0,
            [new LobbyParticipantInfo("me", "Madeline", true), new LobbyParticipantInfo("p2", "Badeline", false)], [], [])));
    }

    private static void SetModule(string property, object value) =>
        typeof(CelesteRankedModule).GetProperty(property).SetValue(null, value);

    /// <summary>Puts the text into the chat box and submits it, as Enter does.</summary>
    private static void Say(string text)
    {
        // Overwrites the private _text buffer inside the static _compose TextBuffer, so Submit
        // sees exactly what a player would have typed.
        var compose = typeof(MatchChat).GetField("_compose", Private).GetValue(null);
        var typed = (StringBuilder)typeof(TextBuffer).GetField("_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(compose);
        typed.Clear().Append(text);
        typeof(MatchChat).GetMethod("Submit", Private).Invoke(null, null);
    }

    private (string Type, JsonElement Payload) Next()
    {
        // Waits up to 5 seconds for each message. Received is first in, first out, so messages
        // come back in the order they were sent.
        Assert.True(_server.Received.TryTake(out var message, TimeSpan.FromSeconds(5)), "nothing was sent");
        return message;
    }

    [Fact]
    public void LobbyCommandsBecomeTheirMessages()
    {
        Say("gl hf");
        var chat = Next();
        Assert.Equal(("chat.message", "L1", "gl hf"), (chat.Type, chat.Payload.GetProperty("lobbyId").GetString(), chat.Payload.GetProperty("text").GetString()));
        // A lobby chat line carries lobbyId and has no matchId.
        Assert.False(chat.Payload.TryGetProperty("matchId", out _));

        Say("/ban badeline");
        var ban = Next();
        // The name "badeline" matches the participant "Badeline" despite the different case, and
        // the server receives that participant's id, not the name.
        Assert.Equal(("lobby.ban", "p2"), (ban.Type, ban.Payload.GetProperty("playerId").GetString()));

        Say("/START");
        // Command names are matched without regard to case.
        Assert.Equal("lobby.start", Next().Type);

        // Answered in the chat itself: nothing goes out before the next plain line.
        foreach (string local in new[] { "/help", "/ban Madeline", "/ban nobody", "/skip map", "/mute Badeline", "/unmute Badeline", "/dance" })
            Say(local);
        Say("done");
        var last = Next();
        Assert.Equal(("chat.message", "done"), (last.Type, last.Payload.GetProperty("text").GetString()));
        // Refused commands show up as system lines in the lobby's recent chat.
        Assert.Contains(CelesteRankedModule.Lobby.RecentChatMessages, m => m.IsSystem && m.Text.Contains("You can't ban yourself"));
        Assert.Contains(CelesteRankedModule.Lobby.RecentChatMessages, m => m.IsSystem && m.Text.Contains("Nothing running to skip"));
    }

    public void Dispose()
    {
        _client.Dispose();
        _server.Dispose();
        // Clears the static module slots so later tests do not reach this client or its lobby and
        // match state.
        SetModule("Client", null);
        SetModule("Lobby", null);
        SetModule("Match", null);
    }
}
