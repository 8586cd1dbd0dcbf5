using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading.Tasks;
using Celeste;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.UI;
using CelesteRanked.Tests.Generation;
using Monocle;
using CelesteRanked.Tests.Match;
using Xunit;

namespace CelesteRanked.Tests.Wiring;

/// <summary>The player's own queue map pool: edited from the ranked hub, kept by the server, back in "connected".</summary>
[Collection("Flows")]
public class QueueMapPoolTests
{
    /// <summary>Once what was sent has gone out, closes the connection (the server answers the close); the client signs in again after its backoff.</summary>
    private static void Reconnect(string[] expectedPool)
    {
        ((Task)typeof(RankedClient).GetField("_sendChain", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(CelesteRankedModule.Client)).Wait();
        var ws = (ClientWebSocket)typeof(RankedClient).GetField("_ws", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(CelesteRankedModule.Client);
        ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default).Wait();
        FlowHost.WaitFor(() => MapPools.Mine.SequenceEqual(expectedPool), "the pool in connected");
    }

    [Fact]
    public void ThePoolSavedFromTheHubMenuReachesTheServerAndComesBackInConnected()
    {
        using var host = new WiringHost();
        host.Start();
        GenerationFixture.Ready();
        string baseGameMap = MapPools.Tree.Single(n => n.Path == "Celeste").Maps().First().Path;
        // An earlier pool: a map set this game lacks and a base-game map (which the queue keeps in).
        CelesteRankedModule.Client.SendSetMapPool(["Zz/Other", baseGameMap]);
        Reconnect(["Zz/Other", baseGameMap]);

        Engine.Scene = new OverworldLoader(Overworld.StartMode.MainMenu);
        FlowHost.WaitFor(() => Engine.Scene is Overworld { Current: OuiMainMenu { Focused: true } }, "the main menu");
        var hub = ((Overworld)Engine.Scene).Goto<OuiRanked>();
        FlowHost.WaitFor(() => hub.Focused, "the ranked hub");
        var menu = (TextMenu)typeof(OuiRanked).GetField("_menu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hub);
        menu.Items.OfType<TextMenu.Button>().Single(b => b.Label == Dialog.Clean("RANKED_SETTING_MAP_POOL")).OnPressed();
        FlowHost.Frame();
        TextMenu pool = Engine.Scene.Entities.OfType<TextMenu>().Single(m => m.Items.FirstOrDefault() is TextMenu.Header { Title: var t } && t == Dialog.Clean("RANKED_MAP_POOL_TITLE"));
        Assert.False(menu.Visible);
        pool.OnCancel();

        Reconnect(["Zz/Other"]);
        Assert.True(menu.Visible);
    }
}
