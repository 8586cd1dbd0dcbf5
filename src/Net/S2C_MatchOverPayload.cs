/*
 * Immutable record that maps the camelCase JSON fields of a match result message onto typed
 * properties, using nullable ints and longs for numbers the message may leave out. Properties
 * marked JsonIgnoreCondition.Never are always written, as null if unset, whatever ignore setting
 * the serializer uses.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// The last four parameters default to null, so code that builds the record can leave them out.
/// They lack the Never attribute, so on writing they follow the serializer options' ignore
/// condition. For example, with DefaultIgnoreCondition set to WhenWritingNull, a null EloDelta
/// still writes "eloDelta": null, but a null RaceTimeMs is dropped.
/// </summary>
public record S2C_MatchOverPayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("winnerId"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] string WinnerId,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("forfeit")] bool Forfeit,
    [property: JsonPropertyName("eloDelta"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] int? EloDelta,
    [property: JsonPropertyName("yourEloAfter"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] int? YourEloAfter,
    [property: JsonPropertyName("yourTierAfter"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] string YourTierAfter,
    [property: JsonPropertyName("yourSubTierAfter"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] string YourSubTierAfter,
    [property: JsonPropertyName("yourRankAfter"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] int? YourRankAfter,
    [property: JsonPropertyName("opponentEloDelta"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] int? OpponentEloDelta,
    [property: JsonPropertyName("opponentEloAfter"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] int? OpponentEloAfter,
    [property: JsonPropertyName("replayExpiresAt"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] long? ReplayExpiresAt,
    [property: JsonPropertyName("mapCode"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] string MapCode,
    [property: JsonPropertyName("opponentTierAfter")] string OpponentTierAfter = null,
    [property: JsonPropertyName("opponentSubTierAfter")] string OpponentSubTierAfter = null,
    [property: JsonPropertyName("raceTimeMs")] long? RaceTimeMs = null,
    [property: JsonPropertyName("rankUp")] RankUp RankUp = null);
