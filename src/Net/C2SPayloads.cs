/*
 * Immutable records define JSON message bodies for System.Text.Json, where each JsonPropertyName
 * attribute fixes a camelCase key for its property. Most records carry a matchId string.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// This record has no members, so System.Text.Json serializes it as an empty object, {}.
/// </summary>
public record C2S_QueueStatsRequestPayload;
public record C2S_MatchAbandonPayload([property: JsonPropertyName("matchId")] string MatchId);
public record C2S_MatchAckPayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("reportedMapCode")] string ReportedMapCode);

/// <summary>
/// Callers may leave out Rooms, which then stays null.
/// </summary>
public record C2S_MatchReadyPayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("rooms")] string[]? Rooms = null);

/// <summary>
/// RoomIndex and TotalRooms are passed through as given. Nothing here checks that the index lies
/// within the total.
/// </summary>
public record C2S_RoomCompletePayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("roomIndex")] int RoomIndex,
    [property: JsonPropertyName("totalRooms")] int TotalRooms,
    [property: JsonPropertyName("roomTimeMs")] long RoomTimeMs,
    [property: JsonPropertyName("completedRoom")] string? CompletedRoom = null);

public record C2S_DeathPayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("totalDeaths")] int TotalDeaths);

/// <summary>
/// The count is sent as a whole int, not as a change from an earlier value.
/// </summary>
public record C2S_StrawberryPayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("totalStrawberries")] int TotalStrawberries);

public record C2S_DrawOfferPayload(
    [property: JsonPropertyName("matchId")] string MatchId);

public record C2S_DrawResponsePayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("accept")] bool Accept);
