using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// Server->client message sent when a lobby countdown is starting.
/// </summary>
/// <param name="LobbyId">The lobby id.</param>
/// <param name="StartAt">The timestamp of when the countdown starts.</param>
public record S2C_LobbyCountdownStartPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("startAt")] long StartAt);
