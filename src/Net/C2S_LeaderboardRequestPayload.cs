/*
 * Leaderboard request whose page, tier and search filters are each optional and default to null
 * when left out.
 */
using System.Text.Json.Serialization;
namespace Celeste.Mod.CelesteRanked.Net;

public record C2S_LeaderboardRequestPayload(
    [property: JsonPropertyName("page")]   int? Page            = null,
    [property: JsonPropertyName("tier")]   string? Tier         = null,
    [property: JsonPropertyName("search")] string? Search       = null
);
