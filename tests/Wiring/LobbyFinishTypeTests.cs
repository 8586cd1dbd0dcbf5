/*
 * Walks the real overworld from the main menu to the lobby create screen under a WiringHost, then
 * reads the finish type and timeout options from that screen's private fields. The finish option
 * must offer "first_finish" and then "wait_all", with the timeout option hidden at first. Pressing
 * right on the finish option must set the lobby's pending finish type to "wait_all", fill in a 30
 * second timeout and show the timeout option.
 */
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.UI;
using Monocle;
using CelesteRanked.Tests.Match;
using Xunit;

namespace CelesteRanked.Tests.Wiring;

/// <summary>A lobby's finish type: "Wait for All" is offered beside "First to Finish", and picking it brings its timeout.</summary>
[Collection("Flows")]
public class LobbyFinishTypeTests
{
    [Fact]
    public void WaitForAllIsOfferedAndBringsItsTimeout()
    {
        using var host = new WiringHost();
        host.Start();
        Engine.Scene = new OverworldLoader(Overworld.StartMode.MainMenu);
        FlowHost.WaitFor(() => Engine.Scene is Overworld { Current: OuiMainMenu { Focused: true } }, "the main menu");
        var create = ((Overworld)Engine.Scene).Goto<OuiLobbyCreate>();
        FlowHost.WaitFor(() => create.Focused, "the lobby create screen");

        T Field<T>(string name) => (T)typeof(OuiLobbyCreate).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(create);
        var finish = Field<TextMenu.Option<string>>("_finishTypeOption");
        // The second item of each option value is the finish type string that the lobby keeps.
        Assert.Equal(["first_finish", "wait_all"], finish.Values.Select(v => v.Item2));
        Assert.False(Field<TextMenu.Option<int?>>("_timeoutOption").Visible);

        // Moves from the first value to the second and runs the option's change handling, as a
        // right key press would.
        finish.RightPressed();
        Assert.Equal("wait_all", CelesteRankedModule.Lobby.PendingFinishType);
        Assert.Equal(30, CelesteRankedModule.Lobby.PendingFinishTimeoutSeconds);
        Assert.True(Field<TextMenu.Option<int?>>("_timeoutOption").Visible);
    }
}
