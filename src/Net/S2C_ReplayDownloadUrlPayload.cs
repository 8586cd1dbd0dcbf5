/*
 * Pairs a match ID and player ID with the URL for downloading that player's replay.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

public record S2C_ReplayDownloadUrlPayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("playerId")] string PlayerId,
    [property: JsonPropertyName("downloadUrl")] string DownloadUrl);
