/*
 * Runs two real ranked clients against an in-process WebSocket relay and checks that the player
 * position streamed by one client shows up as a puppet entity in the other client's level. The
 * test sets shared module state through ReplayHost helpers: the match state, the active client and
 * the player id. It restores that state in a finally block because other tests read the same
 * statics. The class belongs to the GameFolder collection, so no other test moves the game path
 * while it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using Celeste;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.LiveGhost;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.Replay.Playback;
using CelesteRanked.Tests.Replay;
using Microsoft.Xna.Framework;
using Xunit;

namespace CelesteRanked.Tests.LiveGhost;

[Collection("GameFolder")]
public class LiveGhostRelayTests : IClassFixture<ReplayHost>
{
    /// <summary>
    /// Each test instance points Everest at the fixture's game folder before any level is entered.
    /// </summary>
    public LiveGhostRelayTests(ReplayHost host) => Celeste.Mod.Everest.PathGame = host.Game;

    /// <summary>
    /// Relays as the match server does: answers "connect" with "connected" (ids player-1, player-2 in connection
    /// order) and passes a binary [tag][body] to the other sockets as [tag][idLen][id][body].
    /// </summary>
    private sealed class Relay : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Connected sockets in order of arrival. The list is locked because Accept and every Serve
        /// loop reach it from different tasks.
        /// </summary>
        private readonly List<(string Id, WebSocket Ws)> _peers = [];
        public readonly string Url;

        public Relay()
        {
            // The listener prefix covers every path on this loopback port, so the /ws path in Url
            // is accepted.
            int port = ReplayHost.FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Url = $"ws://127.0.0.1:{port}/ws";
            // Accept runs unawaited for the relay's whole life and returns once Dispose closes the
            // listener and GetContextAsync throws.
            _ = Accept();
        }

        private async Task Accept()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch (Exception) { return; }
                WebSocket ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
                string id;
                // An id is taken from the count at accept time, so the first socket is player-1
                // and the second is player-2; peers are never removed, so ids do not repeat.
                lock (_peers) { id = "player-" + (_peers.Count + 1); _peers.Add((id, ws)); }
                _ = Serve(id, ws);
            }
        }

        private async Task Serve(string id, WebSocket ws)
        {
            var buffer = new byte[65536];
            while (ws.State == WebSocketState.Open)
            {
                WebSocketReceiveResult r;
                try { r = await ws.ReceiveAsync(buffer, default); } catch (Exception) { return; }
                if (r.MessageType == WebSocketMessageType.Close) return;
                if (r.MessageType == WebSocketMessageType.Text)
                {
                    // Only a connect message gets a reply, a connected message that uses the
                    // peer's id as both player id and username; other text messages are dropped.
                    if (WsSerializer.Deserialize(Encoding.UTF8.GetString(buffer, 0, r.Count))?.Type == "connect")
                        await ws.SendAsync(Encoding.UTF8.GetBytes(WsSerializer.Serialize("connected", new { playerId = id, username = id })),
                            WebSocketMessageType.Text, true, default);
                    continue;
                }
                byte[] sender = Encoding.UTF8.GetBytes(id);
                // For example, the message [0x05, 0xAA] from player-1 goes out as [0x05, 8, the
                // eight bytes of "player-1", 0xAA]: the tag stays first, and the sender id is put
                // in with its length in front.
                byte[] frame = [buffer[0], (byte)sender.Length, .. sender, .. buffer.AsSpan(1, r.Count - 1)];
                (string Id, WebSocket Ws)[] others;
                // Copies the other peers while holding the lock, so the awaited sends happen
                // outside it.
                lock (_peers) others = _peers.Where(p => p.Id != id).ToArray();
                foreach (var p in others) await p.Ws.SendAsync(frame, WebSocketMessageType.Binary, true, default);
            }
        }

        public void Dispose() => _listener.Close();
    }

    [Fact]
    public void FrameSentByOneClientReachesTheOthersLiveGhosts()
    {
        // Keeps the module's current client so the finally block can put it back.
        MatchFsm match = CelesteRankedModule.Match;
        RankedClient before = CelesteRankedModule.Client;
        using var relay = new Relay();
        using var sender = new RankedClient();
        using var receiver = new RankedClient();
        try
        {
            // The match is forced Active and the module's Client is set to the sender, so the
            // local player's frames go out through the sender's socket.
            ReplayHost.Set(match, nameof(MatchFsm.State), MatchState.Active);
            ReplayHost.SetStatic(nameof(CelesteRankedModule.Client), sender);
            sender.Start(relay.Url, () => "ticket", "1.0.0", []);
            ReplayHost.WaitFor(() => sender.IsAuthenticated, "the sender to sign in");
            // The receiver connects second, so the relay gives it the id player-2.
            receiver.Start(relay.Url, () => "ticket", "1.0.0", []);
            ReplayHost.WaitFor(() => receiver.IsAuthenticated, "the receiver to sign in");
            // The receiver is player-2: its own echoes would carry that id.
            ReplayHost.Set(match, nameof(MatchFsm.PlayerId), "player-2");

            // Enters room a-01 and gives the player a known position and facing for the ghost to
            // reproduce.
            Level level = ReplayHost.Enter("a-01");
            Player player = level.Tracker.GetEntity<Player>();
            player.Position = new Vector2(400, 150);
            player.Facing = Facings.Left;

            // Every second tick streams the local player.
            LiveGhosts.Tick();
            // Two ticks make sure at least one frame is sent, whichever tick the streaming falls
            // on.
            LiveGhosts.Tick();
            PlayerPuppet ghost = null;
            // Each poll drains the receiver's queued messages, ticks the ghosts so a puppet can be
            // spawned, and updates the entity lists, because a newly added entity reaches the
            // tracker only after UpdateLists.
            ReplayHost.WaitFor(() =>
            {
                receiver.DrainQueue();
                LiveGhosts.Tick();
                level.Entities.UpdateLists();
                ghost = level.Tracker.GetEntity<PlayerPuppet>();
                return ghost != null;
            }, "the ghost to appear");
            // The ghost stands exactly where the sender's player was placed.
            Assert.Equal(new Vector2(400, 150), ghost.Position);
        }
        finally
        {
            // Puts every shared static back, so later tests in the collection start disconnected
            // and with the original client.
            LiveGhosts.Reset();
            ReplayHost.Set(match, nameof(MatchFsm.State), MatchState.Disconnected);
            ReplayHost.Set(match, nameof(MatchFsm.PlayerId), null);
            ReplayHost.SetStatic(nameof(CelesteRankedModule.Client), before);
        }
    }
}
