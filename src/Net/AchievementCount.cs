/*
 * Pairs an achievement name with an integer count for JSON exchange.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

public record AchievementCount(
    [property: JsonPropertyName("achievement")] string Achievement,
    [property: JsonPropertyName("count")] int Count
);
