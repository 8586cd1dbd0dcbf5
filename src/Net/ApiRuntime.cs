/*
 * Declares immutable records for lobby messages sent from server to client, one record per message
 * kind. Each positional parameter becomes a property whose JSON key is fixed by JsonPropertyName,
 * so System.Text.Json reads and writes the camelCase wire names whatever the C# casing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// Carries one map's outcome: an index and label, flags for whether it was skipped or last, and an
/// array of per-player results.
/// </summary>
public record S2C_LobbyMapOverPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("mapIndex")] int MapIndex,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("isLastMap")] bool IsLastMap,
    [property: JsonPropertyName("skipped")] bool Skipped,
    [property: JsonPropertyName("results")] LobbyMapResultEntry[] Results);

/// <summary>
/// DeadlineAt holds the deadline as a 64-bit integer.
/// </summary>
public record S2C_LobbyNextMapCountdownPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("deadlineAt")] long DeadlineAt);

public record S2C_LobbyRaceOverPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("standings")] LobbyOverallStandingEntry[] Standings);

/// <summary>
/// Ties an upload URL to a replay id for one map and format.
/// </summary>
public record S2C_LobbyReplayUploadUrlPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("mapIndex")] int MapIndex,
    [property: JsonPropertyName("format")] string Format,
    [property: JsonPropertyName("uploadUrl")] string UploadUrl,
    [property: JsonPropertyName("replayId")] string ReplayId);

public record S2C_LobbyReplayDownloadUrlPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("mapIndex")] int MapIndex,
    [property: JsonPropertyName("playerId")] string PlayerId,
    [property: JsonPropertyName("downloadUrl")] string DownloadUrl);

/// <summary>
/// Page, Total and TotalPages give the paging position of the Lobbies array.
/// </summary>
public record S2C_LobbyHistoryDataPayload(
    [property: JsonPropertyName("playerId")] string PlayerId,
    [property: JsonPropertyName("lobbies")] PlayerLobbySummary[] Lobbies,
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("total")] int Total,
    [property: JsonPropertyName("totalPages")] int TotalPages);
