/*
 * Holds one page of leaderboard entries sent by the server, with its page number and the total
 * page count.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

public record S2C_LeaderboardDataPayload(
    [property: JsonPropertyName("entries")] LeaderboardEntry[] Entries,
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("totalPages")] int TotalPages);
