/*
 * Record mapping the JSON field "matchId" onto a MatchId string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

public record S2C_MatchAbandonedPayload(
    [property: JsonPropertyName("matchId")] string MatchId);
