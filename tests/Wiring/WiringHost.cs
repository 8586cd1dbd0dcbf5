using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using Celeste.Mod;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Net;
using CelesteRanked.Tests.Generation;
using CelesteRanked.Tests.Match;
using CelesteRanked.Tests.Replay;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace CelesteRanked.Tests.Wiring;

/// <summary>
/// The stand-in match server (stubs/RankedServer, in this process on a port of its own, with the given arguments) and
/// the module loaded against it as a ranked instance, in a game folder of its own, signed in with a freshly linked
/// account and a confirmed username. Frames run the game loop through the hooks the module put on Engine.Update.
/// </summary>
public sealed class WiringHost : IDisposable
{
    private static readonly HttpClient Http = new();
    private static readonly global::Celeste.Celeste Game = new();
    private readonly string _oldGame = Everest.PathGame;
    public readonly string Folder = Directory.CreateTempSubdirectory("ranked-wiring-").FullName;
    public readonly string Url = $"http://127.0.0.1:{ReplayHost.FreePort()}";
    public CelesteRankedModule Module => CelesteRankedModule.Instance;

    public WiringHost(params string[] serverArgs)
    {
        MethodInfo main = Assembly.Load("RankedServer").EntryPoint;
        new Thread(() => main.Invoke(null, [new[] { "--urls", Url }.Concat(serverArgs).ToArray()])) { IsBackground = true }.Start();
        ReplayHost.WaitFor(() => { try { return Http.GetAsync(Url + "/config").Result.IsSuccessStatusCode; } catch (AggregateException) { return false; } }, "the server");

        Everest.PathGame = Folder;
        Directory.CreateDirectory(Path.Combine(Folder, "Mods"));
        GenerationFixture.Ready();
        Engine.Instance = global::Celeste.Celeste.Instance = Game;
        Engine.Scene = null;
        ReplayHost.SwitchScene();
        Environment.SetEnvironmentVariable("CELESTE_RANKED_API_URL", Url);
        Environment.SetEnvironmentVariable("CELESTE_RANKED_INSTANCE", "1");
        typeof(SteamLink).GetProperty(nameof(SteamLink.Token)).SetValue(null, Link());
        Everest.Register(Module);
    }

    /// <summary>Load and Initialize as Everest calls them, then the sign-in and a username.</summary>
    public void Start()
    {
        Module.Load();
        Module.Initialize();
        FlowHost.WaitFor(() => CelesteRankedModule.Match.State == MatchState.Idle, "sign-in");
        CelesteRankedModule.Client.SendSetUsername("Wiring" + Random.Shared.Next(100000));
        FlowHost.WaitFor(() => CelesteRankedModule.Match.UsernameConfirmed, "the username");
    }

    /// <summary>Links a new account as the player does: /link/start, the link page opened, /link/status gives the token.</summary>
    private string Link()
    {
        JsonElement start = Http.PostAsync(Url + "/link/start", null).Result.Content.ReadFromJsonAsync<JsonElement>().Result.GetProperty("data");
        Http.GetStringAsync(start.GetProperty("url").GetString()).Wait();
        string code = start.GetProperty("code").GetString(), secret = start.GetProperty("pollSecret").GetString();
        return Http.GetFromJsonAsync<JsonElement>($"{Url}/link/status/{code}?secret={secret}").Result.GetProperty("data").GetProperty("token").GetString();
    }

    public void Dispose()
    {
        Module.Unload();
        Environment.SetEnvironmentVariable("CELESTE_RANKED_INSTANCE", null);
        Environment.SetEnvironmentVariable("CELESTE_RANKED_API_URL", null);
        Environment.SetEnvironmentVariable("CELESTE_RANKED_DEPS_RESTARTED", null);
        typeof(CelesteRankedModule).GetProperty(nameof(CelesteRankedModule.IsRankedInstance)).SetValue(null, false);
        typeof(SteamLink).GetProperty(nameof(SteamLink.Token)).SetValue(null, null);
        Engine.Scene = null;
        ReplayHost.SwitchScene();
        Everest.PathGame = _oldGame;
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
