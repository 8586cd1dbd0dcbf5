/*
 * Immutable records that System.Text.Json maps to camelCase JSON keys: per-player overall
 * standings, a lobby's map-selection settings with optional custom maps, and a player's summary of
 * one lobby. Nested records such as CustomMap are serialized inside their parent.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// TotalPoints and Placement are non-nullable ints, so a missing key reads as zero.
/// </summary>
public record LobbyOverallStandingEntry(
    [property: JsonPropertyName("playerId")] string PlayerId,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("totalPoints")] int TotalPoints,
    [property: JsonPropertyName("placement")] int Placement);

/// <summary>
/// Only Mode is declared non-nullable. Each Maps entry pairs a sid with a side.
/// </summary>
public record LobbyMapSettings(
    [property: JsonPropertyName("seeded")] bool? Seeded,
    [property: JsonPropertyName("mapCode")] string? MapCode,
    [property: JsonPropertyName("tier")] string? Tier,
    [property: JsonPropertyName("subTier")] string? SubTier,
    [property: JsonPropertyName("dashes")] string? Dashes,
    [property: JsonPropertyName("berries")] string? Berries,
    [property: JsonPropertyName("excludedMaps")] string[]? ExcludedMaps,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("sid")] string? Sid,
    [property: JsonPropertyName("side")] string? Side,
    [property: JsonPropertyName("maps")] CustomMap[]? Maps,
    [property: JsonPropertyName("pointTally")] bool? PointTally);

public record CustomMap(
    [property: JsonPropertyName("sid")] string Sid,
    [property: JsonPropertyName("side")] string Side);

/// <summary>
/// CompletedAt, Placement and Points use JsonIgnoreCondition.Never, so they are always written, as
/// null when unset, even if the options ignore null values.
/// </summary>
public record PlayerLobbySummary(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("raceType")] string RaceType,
    [property: JsonPropertyName("completedAt")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? CompletedAt,
    [property: JsonPropertyName("totalMaps")] int TotalMaps,
    [property: JsonPropertyName("participantCount")] int ParticipantCount,
    [property: JsonPropertyName("placement")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] int? Placement,
    [property: JsonPropertyName("points")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] int? Points);
