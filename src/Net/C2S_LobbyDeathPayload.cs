/*
 * Pairs a lobby id with a total death count, mapped to camelCase JSON names.
 */
using System.Text.Json.Serialization;
using Celeste.Mod.CelesteRanked.Net;
namespace Celeste.Mod.CelesteRanked.Net;
public record C2S_LobbyDeathPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("totalDeaths")] int TotalDeaths);
