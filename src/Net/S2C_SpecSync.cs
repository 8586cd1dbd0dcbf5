/*
 * Defines immutable records holding lobby, map, replay, player and page values, with the JSON key
 * name of each property fixed by an attribute.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// The property: target puts JsonPropertyName on the generated property rather than the constructor
/// parameter, so System.Text.Json writes lobbyId, mapIndex and replayId instead of the C# names.
/// </summary>
public record C2S_LobbyReplayUploadedPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("mapIndex")] int MapIndex,
    [property: JsonPropertyName("replayId")] string ReplayId
);

public record C2S_LobbyReplayDownloadRequestPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("mapIndex")] int MapIndex,
    [property: JsonPropertyName("playerId")] string PlayerId
);

public record C2S_LobbyPreviewRequestPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId
);

/// <summary>
/// Page has a default, so a record built with only a player id leaves it null.
/// </summary>
public record C2S_LobbyHistoryRequestPayload(
    [property: JsonPropertyName("playerId")] string PlayerId,
    [property: JsonPropertyName("page")] int? Page = null
);

public record C2S_LobbyDetailRequestPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId
);

public record C2S_LobbyPlayerModsRequestPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("playerId")] string PlayerId
);

public record C2S_LobbyStandingsRequestPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId
);

public record C2S_LobbyMapResultsRequestPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("mapIndex")] int MapIndex
);
