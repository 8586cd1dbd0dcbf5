using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

// =============================================================================
// Payloads the mod sends TO celeste-ranked-server.
//
// JSON property names are camelCase via the attribute, so naming matches the
// server's convention (matchId, reportedMapCode, ...).
// =============================================================================

public record C2S_SkipRoomRequestPayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("roomIndex")] int RoomIndex,
    [property: JsonPropertyName("roomName")] string RoomName);

/// <summary>
/// A refusal is sent as "accept": false, not by omitting the field.
/// </summary>
public record C2S_SkipRoomResponsePayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("accept")] bool Accept);

/// <summary>
/// Names no room index, so the cancellation is identified by the match id alone.
/// </summary>
public record C2S_SkipRoomCancelPayload(
    [property: JsonPropertyName("matchId")] string MatchId);

/// Sent by the player who leaves the results screen.
public record C2S_LeaveResultsPayload(
    [property: JsonPropertyName("matchId")] string MatchId);

/// Sent by a player who finished the race.
public record C2S_MatchResultPayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("timeMs")] long TimeMs,
    [property: JsonPropertyName("reportedMapCode")] string ReportedMapCode,
    [property: JsonPropertyName("deaths")] int Deaths,
    [property: JsonPropertyName("strawberries")] int Strawberries,
    [property: JsonPropertyName("rooms")] int Rooms,
    [property: JsonPropertyName("completedRoom")] string? CompletedRoom = null,
    [property: JsonPropertyName("wallTimeMs")] long? WallTimeMs = null);

/// <summary>
/// Carries the map code like a finished result, but no time or stats.
/// </summary>
public record C2S_MatchForfeitPayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("reportedMapCode")] string ReportedMapCode);

/// <summary>
/// Sent only as a notice: it carries the replay's id, not the replay data.
/// </summary>
public record C2S_ReplayUploadedPayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("replayId")] string ReplayId);
