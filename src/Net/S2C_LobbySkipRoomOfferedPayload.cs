using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// Server-to-client message sent when a player offers a room skip in a lobby.
/// </summary>
/// <param name="LobbyId">The lobby id.</param>
/// <param name="RoomName">The room name being offered for skipping.</param>
/// <param name="FromUsername">The initiating username.</param>
public record S2C_LobbySkipRoomOfferedPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("roomName")] string RoomName,
    [property: JsonPropertyName("fromUsername")] string FromUsername);
