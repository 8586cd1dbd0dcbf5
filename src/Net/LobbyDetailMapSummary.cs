using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// One map of a tournament lobby's details, parsed from the server's JSON response.
/// </summary>
/// <param name="MapIndex">Zero-based index of the map within the tournament.</param>
/// <param name="Label">Display name of the map. May be null.</param>
/// <param name="MapCode">Identifier of the map, or null when none is known.</param>
/// <param name="WinnerUsername">Username of the map winner, or null if there is no winner.</param>
/// <param name="Skipped">True if the map was flagged as skipped.</param>
public record LobbyDetailMapSummary(
    [property: JsonPropertyName("mapIndex")] int MapIndex,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("mapCode"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] string MapCode,
    [property: JsonPropertyName("winnerUsername"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] string WinnerUsername,
    [property: JsonPropertyName("skipped")] bool Skipped
);
