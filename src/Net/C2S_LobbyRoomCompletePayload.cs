/*
 * Reports a completed room in a lobby, with its index, the total room count and the room time in
 * milliseconds, as JSON.
 */
using System.Text.Json.Serialization;
using Celeste.Mod.CelesteRanked.Net;
namespace Celeste.Mod.CelesteRanked.Net;
/// <summary>
/// CompletedRoom may be omitted, leaving it null.
/// </summary>
public record C2S_LobbyRoomCompletePayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("roomName")] string RoomName,
    [property: JsonPropertyName("roomIndex")] int RoomIndex,
    [property: JsonPropertyName("totalRooms")] int TotalRooms,
    [property: JsonPropertyName("roomTimeMs")] long RoomTimeMs,
    [property: JsonPropertyName("completedRoom")] string CompletedRoom = null
);
