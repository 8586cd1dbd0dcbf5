using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>Lightweight summary of an opponent in a matchmaking lobby.</summary>
public record OpponentInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("elo"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] int? Elo,
    [property: JsonPropertyName("tier"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] string Tier,
    [property: JsonPropertyName("subTier"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] string SubTier,
    [property: JsonPropertyName("mapPoolExclusions")] string[] MapPoolExclusions = null);

/// <summary>Lightweight summary of a player in a lobby.</summary>
public record LobbyParticipantInfo(
    [property: JsonPropertyName("playerId")] string PlayerId,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("isHost")] bool IsHost);

/// <summary>One entry in a list of lobbies.</summary>
public record LobbyListEntry(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("hostUsername")] string HostUsername,
    [property: JsonPropertyName("mapSource")] string MapSource,
    [property: JsonPropertyName("playerCount")] int PlayerCount,
    [property: JsonPropertyName("maxPlayers")] int MaxPlayers);
