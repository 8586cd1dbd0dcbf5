using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>Left the queue: reason and optional message.</summary>
public record S2C_QueueLeftPayload(
    [property: JsonPropertyName("reason")] string? Reason = null,
    [property: JsonPropertyName("message")] string? Message = null
);

/// <summary>Match found: seed, preset, opponent, start time.</summary>
public record S2C_MatchFoundPayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("seed")] string Seed,
    [property: JsonPropertyName("preset")] MatchPreset Preset,
    [property: JsonPropertyName("startAt")] long StartAt,
    [property: JsonPropertyName("opponent")] OpponentInfo Opponent,
    [property: JsonPropertyName("yourElo"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] int? YourElo,
    [property: JsonPropertyName("customSound")] bool? CustomSound = null
);

/// <summary>Countdown finished, begin match timer.</summary>
public record S2C_MatchStartPayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("startAt")] long StartAt
);

/// <summary>Opponent's progress: rooms completed, deaths, strawberries.</summary>
public record S2C_OpponentProgressPayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("roomsCompleted")] int RoomsCompleted,
    [property: JsonPropertyName("totalRooms")] int TotalRooms,
    [property: JsonPropertyName("deaths")] int Deaths,
    [property: JsonPropertyName("strawberries")] int Strawberries,
    [property: JsonPropertyName("eventType")] string EventType
);
