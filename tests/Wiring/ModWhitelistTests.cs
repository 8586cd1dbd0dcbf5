/*
 * Starts a WiringHost whose mod whitelist asks for CelesteRanked 1.10.0 or newer and marks HelperA
 * as required, then checks how the module reads the verdict after connecting. The violations
 * arrive as MISSING and OUTDATED entries, and a self-update notice is raised. Entering the queue
 * is then refused with a notice naming the missing mod, and the match stays Idle.
 */
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Navigation;
using CelesteRanked.Tests.Match;
using Xunit;

namespace CelesteRanked.Tests.Wiring;

/// <summary>The server's verdict on the mods the module reports, as the module reads it: in "connected" and as a queue refusal.</summary>
[Collection("Flows")]
public class ModWhitelistTests
{
    [Fact]
    public void AMissingRequiredModAndAnOutdatedCelesteRankedAreNamedAndTheQueueIsRefused()
    {
        // Entry 0 sets a minimum version for CelesteRanked that the reported version does not
        // meet. Entry 1 makes HelperA required, and no such mod is reported.
        using var host = new WiringHost("--modWhitelist:0:name=CelesteRanked", "--modWhitelist:0:minVersion=1.10.0",
            "--modWhitelist:1:name=HelperA", "--modWhitelist:1:required=true");
        host.Start();
        Assert.Equal(["MISSING:HelperA", "OUTDATED:CelesteRanked"], CelesteRankedModule.Match.WhitelistViolations);
        Assert.True(CelesteRankedModule.ShowSelfUpdateNotice);

        OverworldNavigation.EnterQueue();
        FlowHost.WaitFor(() => CelesteRankedModule.PendingConnectionNotice == "RANKED_NOTICE_QUEUE_BLOCKED", "the refusal");
        Assert.Contains("MISSING:HelperA", CelesteRankedModule.PendingConnectionNoticeDetail);
        Assert.Equal(MatchState.Idle, CelesteRankedModule.Match.State);
        (CelesteRankedModule.ShowSelfUpdateNotice, CelesteRankedModule.PendingConnectionNotice) = (false, null);
    }
}
