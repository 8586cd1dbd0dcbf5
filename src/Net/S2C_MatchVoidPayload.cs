/*
 * Record for a voided match holding its id and reason, plus an AdminReason that defaults to null
 * when not passed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

public record S2C_MatchVoidPayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("adminReason")] string AdminReason = null);
