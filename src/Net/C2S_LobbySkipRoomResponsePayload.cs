/*
 * Pairs a lobby id with an accept flag, named lobbyId and accept in JSON.
 */
using System.Text.Json.Serialization;
using Celeste.Mod.CelesteRanked.Net;
namespace Celeste.Mod.CelesteRanked.Net;
public record C2S_LobbySkipRoomResponsePayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("accept")] bool Accept);
