/*
 * Pairs a lobby id with a total strawberry count, mapped to camelCase JSON names.
 */
using System.Text.Json.Serialization;
using Celeste.Mod.CelesteRanked.Net;
namespace Celeste.Mod.CelesteRanked.Net;
public record C2S_LobbyStrawberryPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("totalStrawberries")] int TotalStrawberries);
