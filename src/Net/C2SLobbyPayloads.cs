/*
 * Defines the JSON message bodies the client sends for lobby actions, with each record property
 * serialized under the camelCase key named in its JsonPropertyName attribute.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// JsonIgnoreCondition.Never on FinishTimeoutSeconds keeps the key in the output even when it is
/// null, so "finishTimeoutSeconds": null is written even if serializer options drop null values.
/// </summary>
public record C2S_LobbyCreatePayload([property: JsonPropertyName("mapSource")] string MapSource, [property: JsonPropertyName("mapSettings")] LobbyMapSettings MapSettings, [property: JsonPropertyName("requiredMods")] ModEntry[] RequiredMods, [property: JsonPropertyName("finishType")] string FinishType, [property: JsonPropertyName("finishTimeoutSeconds")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] long? FinishTimeoutSeconds, [property: JsonPropertyName("replaysEnabled")] bool ReplaysEnabled, [property: JsonPropertyName("maxPlayers")] int MaxPlayers, [property: JsonPropertyName("raceType")] string RaceType, [property: JsonPropertyName("visibility")] string Visibility);
public record C2S_LobbyJoinPayload([property: JsonPropertyName("code")] string Code);
public record C2S_LobbyBanPayload([property: JsonPropertyName("playerId")] string PlayerId);

/// <summary>
/// Rooms is written as a JSON array of strings under "rooms", alongside the lobby it belongs to.
/// </summary>
public record C2S_LobbyMapReadyPayload([property: JsonPropertyName("lobbyId")] string LobbyId, [property: JsonPropertyName("rooms")] string[] Rooms);
public record C2S_LobbyControlPayload([property: JsonPropertyName("lobbyId")] string LobbyId, [property: JsonPropertyName("offsetMs")] int OffsetMs);
public record C2S_LobbyStartNextMapPayload([property: JsonPropertyName("lobbyId")] string LobbyId);
public record C2S_LobbySkipMapPayload([property: JsonPropertyName("lobbyId")] string LobbyId);
/// <summary>
/// Unlike the map-level messages above, this one names a specific room as well as the lobby.
/// </summary>
public record C2S_LobbySkipRoomPayload([property: JsonPropertyName("lobbyId")] string LobbyId, [property: JsonPropertyName("roomName")] string RoomName);
