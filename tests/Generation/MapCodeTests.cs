/*
 * Pins the map code worked out from a seed and a match preset, and shows that changing only the
 * excluded maps gives a different code.
 */
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Net;
using Xunit;

namespace CelesteRanked.Tests.Generation;

public class MapCodeTests
{
    [Fact]
    public void MapCodeComesFromSeedAndPreset()
    {
        var preset = new MatchPreset("Gold", "2", "One", "Low", "Medium", "D11", 1, 1, 1);
        Assert.Equal("CR-NJYBA3MX", MatchFsm.ComputeMapCode("seed123", preset));
        Assert.Equal("CR-PUDAMWQD", MatchFsm.ComputeMapCode("seed123", preset with { ExcludedMaps = new[] { "Celeste/2-OldSite" } }));
    }
}
