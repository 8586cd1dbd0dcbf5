/*
 * Immutable positional records for lobby message payloads, each bound by System.Text.Json through
 * JsonPropertyName so that camelCase JSON keys map to its PascalCase properties, with nothing
 * computed.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// Accepted and Cancelled are two separate flags, so the record itself does not make them
/// exclusive.
/// </summary>
public record S2C_LobbySkipRoomResolvedPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("roomName")] string RoomName,
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("cancelled")] bool Cancelled);

/// <summary>
/// Reason is an arbitrary string with no fixed set of values.
/// </summary>
public record S2C_LobbyVoidPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("reason")] string Reason);

/// <summary>
/// RoomsCompleted and TotalRooms are independent ints, so nothing here checks one against the
/// other.
/// </summary>
public record S2C_LobbyOpponentProgressPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("playerId")] string PlayerId,
    [property: JsonPropertyName("roomName")] string RoomName,
    [property: JsonPropertyName("roomsCompleted")] int RoomsCompleted,
    [property: JsonPropertyName("totalRooms")] int TotalRooms,
    [property: JsonPropertyName("deaths")] int Deaths,
    [property: JsonPropertyName("strawberries")] int Strawberries,
    [property: JsonPropertyName("eventType")] string EventType);

/// <summary>
/// TimeMs is a long, so large millisecond totals do not overflow.
/// </summary>
public record S2C_LobbyPlayerFinishedPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("playerId")] string PlayerId,
    [property: JsonPropertyName("timeMs")] long TimeMs);

public record S2C_LobbyFinishCountdownPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("deadlineAt")] long DeadlineAt);
