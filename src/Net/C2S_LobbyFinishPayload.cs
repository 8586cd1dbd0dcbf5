/*
 * Reports a lobby finish time in milliseconds, with an optional wall time, under JSON names.
 */
using System.Text.Json.Serialization;
using Celeste.Mod.CelesteRanked.Net;
namespace Celeste.Mod.CelesteRanked.Net;
/// <summary>
/// Callers may omit WallTimeMs, which then stays null.
/// </summary>
public record C2S_LobbyFinishPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("timeMs")] long TimeMs,
    [property: JsonPropertyName("wallTimeMs")] long? WallTimeMs = null
);
