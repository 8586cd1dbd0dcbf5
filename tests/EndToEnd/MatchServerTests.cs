using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using Celeste.Mod.CelesteRanked.Net;
using CelesteRanked.Tests.Replay;
using Xunit;

namespace CelesteRanked.Tests.EndToEnd;

/// <summary>The stand-in match server (stubs/RankedServer) on a free local port, and the mod's own clients against it.</summary>
[Collection("GameFolder")]
public class MatchServerTests : IClassFixture<ReplayHost>
{
    private static readonly HttpClient Http = new();
    private static string _base;

    public MatchServerTests(ReplayHost host) => Celeste.Mod.Everest.PathGame = host.Game;

    /// <summary>Starts the server once for the test run (its Program's entry point, on a thread of its own).</summary>
    private static string Server()
    {
        if (_base != null) return _base;
        string url = $"http://127.0.0.1:{ReplayHost.FreePort()}";
        MethodInfo main = Assembly.Load("RankedServer").EntryPoint;
        new Thread(() => main.Invoke(null, [new[] { "--urls", url, "--modWhitelist:0:name=CelesteRanked", "--modWhitelist:0:required=true" }])) { IsBackground = true }.Start();
        // Polls /config until it answers with success; while the server is still starting, refused
        // connections surface from .Result as AggregateException and count as not ready yet.
        ReplayHost.WaitFor(() => { try { return Http.GetAsync(url + "/config").Result.IsSuccessStatusCode; } catch (AggregateException) { return false; } }, "the server");
        return _base = url;
    }

    /// <summary>Links a new account as the player does: /link/start, the link page opened, /link/status gives the token.</summary>
    private static string Link(string url)
    {
        JsonElement start = Http.PostAsync(url + "/link/start", null).Result.Content.ReadFromJsonAsync<JsonElement>().Result.GetProperty("data");
        // Opening the link page is what completes the link, and /link/status only yields a token
        // after that.
        Http.GetStringAsync(start.GetProperty("url").GetString()).Wait();
        string code = start.GetProperty("code").GetString(), secret = start.GetProperty("pollSecret").GetString();
        return Http.GetFromJsonAsync<JsonElement>($"{url}/link/status/{code}?secret={secret}").Result.GetProperty("data").GetProperty("token").GetString();
    }

    /// <summary>A client signed in with a freshly linked account (the token is read when it connects).</summary>
    private static (RankedClient Client, string Id) SignIn(string url)
    {
        var client = new RankedClient();
        string id = null;
        client.OnConnected += p => id = p.PlayerId;
        // The token is set through reflection on the static property before Start, because the
        // client reads it when it connects.
        typeof(SteamLink).GetProperty(nameof(SteamLink.Token)).SetValue(null, Link(url));
        client.Start(url.Replace("http://", "ws://") + "/ws", () => null, "1.0.0", [new ModEntry("CelesteRanked", "1.0.0")]);
        // Handlers fire as the client's queue is drained, so each poll drains the queue before it
        // checks for the id.
        ReplayHost.WaitFor(() => { client.DrainQueue(); return id != null; }, "sign-in");
        return (client, id);
    }

    [Fact]
    public void TwoQueuedClientsRaceAMatchToMatchOver()
    {
        string url = Server();
        var (a, aId) = SignIn(url);
        var (b, bId) = SignIn(url);
        using (a)
        using (b)
        {
            var found = new Dictionary<RankedClient, S2C_MatchFoundPayload>();
            var started = new HashSet<RankedClient>();
            var over = new Dictionary<RankedClient, S2C_MatchOverPayload>();
            foreach (var c in new[] { a, b })
            {
                c.OnMatchFound += p => found[c] = p;
                c.OnMatchStart += _ => started.Add(c);
                c.OnMatchOver += p => over[c] = p;
            }
            // Every wait pumps both clients, since messages for either one can arrive while the
            // test waits on the other.
            void Until(Func<bool> done, string what) => ReplayHost.WaitFor(() => { a.DrainQueue(); b.DrainQueue(); return done(); }, what);

            a.SendQueueJoin(1000);
            b.SendQueueJoin(1000);
            Until(() => found.Count == 2, "match.found");
            var match = found[a];
            Assert.Equal(match.MatchId, found[b].MatchId);
            Assert.Equal(match.Seed, found[b].Seed);
            Assert.Equal(bId, match.Opponent.Id);
            // Both clients ack with the same map code, which is computed locally from the shared
            // seed and preset.
            string code = Celeste.Mod.CelesteRanked.Match.MatchFsm.ComputeMapCode(match.Seed, match.Preset);

            foreach (var c in new[] { a, b })
            {
                c.SendMatchAck(match.MatchId, code);
                c.SendMatchReady(match.MatchId);
            }
            Until(() => started.Count == 2, "match.start");

            // Only a reports a room and a result, so the match ends with a as winner, and the elo
            // change is zero-sum between the two players.
            a.SendRoomComplete(match.MatchId, 1, 2, 4000, "a-00");
            a.SendMatchResult(match.MatchId, 9000, code, 0, 0, 2, "a-01");
            Until(() => over.Count == 2, "match.over");
            Assert.All(over.Values, o => Assert.Equal(aId, o.WinnerId));
            Assert.Equal(code, over[a].MapCode);
            Assert.True(over[a].EloDelta > 0);
            Assert.Equal(-over[a].EloDelta, over[b].EloDelta);
        }
        // Clears the static token so that later tests don't sign in with this account.
        typeof(SteamLink).GetProperty(nameof(SteamLink.Token)).SetValue(null, null);
    }
}
