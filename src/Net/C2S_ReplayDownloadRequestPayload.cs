/*
 * Names one replay by two required strings, its match id and player id.
 */
using System.Text.Json.Serialization;
namespace Celeste.Mod.CelesteRanked.Net;

public record C2S_ReplayDownloadRequestPayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("playerId")] string PlayerId
);
