/*
 * Checks how a ranked tier and sub-tier resolve to the map length and difficulty used for
 * generation, whether given as enums, as strings or inside a whole preset.
 */
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.Net;
using Xunit;

namespace CelesteRanked.Tests.Generation;

public class TierMappingsTests
{
    [Theory]
    [InlineData(RankedTier.Berry, RankedSubTier.I, Difficulty.D1)]
    [InlineData(RankedTier.Silver, RankedSubTier.II, Difficulty.D8)]
    [InlineData(RankedTier.Platinum, RankedSubTier.III, Difficulty.D15)]
    [InlineData(RankedTier.Moonberry, RankedSubTier.I, Difficulty.D15)]
    public void TiersStepThreeDifficultiesEach(RankedTier tier, RankedSubTier subTier, Difficulty difficulty)
    {
        TierGenerationParams p = TierMappings.Resolve(tier, subTier);
        Assert.Equal(MapLength.Medium, p.Length);
        Assert.Equal(difficulty, p.Difficulty);
    }

    [Fact]
    public void StringTiersFallBackToBerryOne()
    {
        // Known names resolve as their enums do, so Gold 2 gives D11 and Berry 2 gives D2, while
        // an unknown tier and sub-tier resolve as Berry I, giving D1.
        Assert.Equal(Difficulty.D11, TierMappings.Resolve("Gold", "2").Difficulty);
        Assert.Equal(Difficulty.D1, TierMappings.Resolve("Nope", "4").Difficulty);
        Assert.Equal(Difficulty.D2, TierMappings.Resolve("Berry", "2").Difficulty);
    }

    [Fact]
    public void PresetParamsWinWhenBothParse()
    {
        // The preset's own length and difficulty win only when both parse; the lowercase "d4" does
        // not, so the tier mapping's D11 is used instead.
        TierGenerationParams p = TierMappings.Resolve(new MatchPreset("Gold", "2", "One", "Low", "Short", "D4", 1, 1, 1));
        Assert.Equal((MapLength.Short, Difficulty.D4), (p.Length, p.Difficulty));
        Assert.Equal(Difficulty.D11, TierMappings.Resolve(new MatchPreset("Gold", "2", "One", "Low", "Short", "d4", 1, 1, 1)).Difficulty);
    }
}
