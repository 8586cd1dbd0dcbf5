/*
 * Achievement messages for the server: a flag name, or an achievement name with its time in
 * milliseconds.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

public record C2S_AchievementFlagPayload(
    [property: JsonPropertyName("flag")]
    string Flag
);

public record C2S_AchievementTimePayload(
    [property: JsonPropertyName("achievement")]
    string Achievement,
    [property: JsonPropertyName("timeMs")]
    long TimeMs
);
