/*
 * Holds one player's match result for JSON: rating before and after, and time.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// EloBefore, EloAfter and TimeMs are written even when null, whatever the serializer's ignore
/// settings; MapPoolExclusions may be omitted when constructing.
/// </summary>
public record MatchDetailPlayer(
    [property: JsonPropertyName("playerId")] string PlayerId,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("eloBefore"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] int? EloBefore,
    [property: JsonPropertyName("eloAfter"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] int? EloAfter,
    [property: JsonPropertyName("timeMs"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] long? TimeMs,
    [property: JsonPropertyName("mapPoolExclusions")] string[]? MapPoolExclusions = null
);
