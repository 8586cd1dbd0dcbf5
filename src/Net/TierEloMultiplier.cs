/*
 * Maps a tier name to whole-number win and loss percentages, exchanged as JSON.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

public record TierEloMultiplier(
    [property: JsonPropertyName("tier")] string Tier,
    [property: JsonPropertyName("winPercent")] int WinPercent,
    [property: JsonPropertyName("lossPercent")] int LossPercent
);
