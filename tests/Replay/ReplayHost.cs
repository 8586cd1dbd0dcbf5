using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Net;
using CelesteRanked.Tests.Generation;
using Monocle;
using Xunit;

namespace CelesteRanked.Tests.Replay;

/// <summary>
/// A game folder of its own, the placeholder areas, the module's client, match and lobby as its Load makes them,
/// and an Engine to hold the Level scene the replay code reads through Engine.Scene.
/// </summary>
public sealed class ReplayHost : IDisposable
{
    private readonly string _oldGame = Everest.PathGame;
    public readonly string Game = Directory.CreateTempSubdirectory("ranked-replay-").FullName;

    public ReplayHost()
    {
        Everest.PathGame = Game;
        GenerationFixture.Ready();
        Engine.Instance ??= global::Celeste.Celeste.Instance;
        Engine.DeltaTime = Engine.RawDeltaTime = 1 / 60f;
        Engine.Commands ??= new Commands();
        if (!Everest.Modules.Contains(CelesteRankedModule.Instance)) Everest.Register(CelesteRankedModule.Instance);
        if (CelesteRankedModule.Client == null) SetStatic(nameof(CelesteRankedModule.Client), new RankedClient());
        if (CelesteRankedModule.Match == null) SetStatic(nameof(CelesteRankedModule.Match), new MatchFsm());
        if (CelesteRankedModule.Lobby == null) SetStatic(nameof(CelesteRankedModule.Lobby), new LobbyFsm());
    }

    public static void SetStatic(string property, object value) =>
        typeof(CelesteRankedModule).GetProperty(property).SetValue(null, value);

    public static void Set(object target, string property, object value) =>
        target.GetType().GetProperty(property).SetValue(target, value);

    /// <summary>Runs the scene switch Engine.Update makes at the end of a frame.</summary>
    public static void SwitchScene() =>
        typeof(Engine).GetField("scene", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Engine.Instance, Engine.NextScene);

    /// <summary>Runs a LevelLoader (as Engine.Scene) to its Level, shown with the room's entities added.</summary>
    public static Level Load()
    {
        SwitchScene();
        var loader = (LevelLoader)Engine.Scene;
        loader.Update();
        SwitchScene();
        loader.Level.Entities.UpdateLists();
        return loader.Level;
    }

    /// <summary>Enters a room of the placeholder map Celeste/1-ForsakenCity.</summary>
    public static Level Enter(string room)
    {
        var session = new Session(new AreaKey(AreaData.Get("Celeste/1-ForsakenCity").ID)) { Level = room };
        Engine.Scene = new LevelLoader(session);
        return Load();
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Polls until the condition holds, running the main thread's queue meanwhile.</summary>
    public static void WaitFor(Func<bool> done, string what)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(10);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
            MainThreadHelper.Update();
            Thread.Sleep(10);
        }
    }

    public void Dispose()
    {
        Everest.PathGame = _oldGame;
        try { Directory.Delete(Game, true); } catch (IOException) { }
    }
}
