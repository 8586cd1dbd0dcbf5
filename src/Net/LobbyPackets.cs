/*
 * Server-to-client lobby event payloads as immutable records, each mapping camelCase JSON keys
 * onto positional parameters via System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

public record S2C_LobbyPreviewDataPayload(
    [property: JsonPropertyName("lobby")] LobbyState Lobby
);

public record S2C_LobbyJoinedPayload(
    [property: JsonPropertyName("lobby")] LobbyState Lobby
);

public record S2C_LobbyPlayerJoinedPayload(
    [property: JsonPropertyName("playerId")] string PlayerId,
    [property: JsonPropertyName("username")] string Username
);

/// <summary>
/// The newHostId attribute forces the key to be written even when null, overriding any
/// serializer-wide setting that ignores null values.
/// </summary>
public record S2C_LobbyPlayerLeftPayload(
    [property: JsonPropertyName("playerId")] string PlayerId,
    [property: JsonPropertyName("newHostId"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] string NewHostId
);

public record S2C_LobbyPlayerBannedPayload(
    [property: JsonPropertyName("playerId")] string PlayerId,
    [property: JsonPropertyName("username")] string Username
);
