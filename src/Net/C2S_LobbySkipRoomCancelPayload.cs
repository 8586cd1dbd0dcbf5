/*
 * Holds only a lobby id, serialized under the JSON name lobbyId.
 */
using System.Text.Json.Serialization;
using Celeste.Mod.CelesteRanked.Net;
namespace Celeste.Mod.CelesteRanked.Net;
public record C2S_LobbySkipRoomCancelPayload([property: JsonPropertyName("lobbyId")] string LobbyId);
