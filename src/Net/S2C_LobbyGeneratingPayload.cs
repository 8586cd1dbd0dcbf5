using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// Server->client message sent when a lobby is generating.
/// Sends generation parameters down to the client.
/// </summary>
/// <param name="LobbyId">The lobby id.</param>
public record S2C_LobbyGeneratingPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("mapIndex")] int MapIndex,
    [property: JsonPropertyName("totalMaps")] int TotalMaps,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("seed")] [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string Seed,
    [property: JsonPropertyName("mapCode")] [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string MapCode,
    [property: JsonPropertyName("tier")] [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string Tier,
    [property: JsonPropertyName("subTier")] [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string SubTier,
    [property: JsonPropertyName("dashes")] [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string Dashes,
    [property: JsonPropertyName("strawberries")] [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string Strawberries,
    [property: JsonPropertyName("length")] [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string Length,
    [property: JsonPropertyName("difficulty")] [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string Difficulty,
    [property: JsonPropertyName("poolVersion")] int PoolVersion,
    [property: JsonPropertyName("configVersion")] int ConfigVersion,
    [property: JsonPropertyName("codeVersion")] int CodeVersion,
    [property: JsonPropertyName("mapSettings")] LobbyMapSettings MapSettings,
    [property: JsonPropertyName("blueprint")] string? Blueprint = null,
    [property: JsonPropertyName("excludedMaps")] string[]? ExcludedMaps = null,
    [property: JsonPropertyName("readyBy")] long? ReadyBy = null);
