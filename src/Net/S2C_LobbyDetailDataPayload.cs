/*
 * Carries one lobby's details as JSON. System.Text.Json binds each positional parameter to the
 * camelCase name in its attribute, so the C# names can change without changing the JSON.
 * Deserialization goes through the constructor, so a property missing from the JSON leaves its
 * parameter at the default value: null, zero or false.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;


/// <summary>
/// CompletedAt and FinishTimeoutSeconds use JsonIgnoreCondition.Never, so they are always written,
/// null included, whatever default ignore setting the serializer options have.
/// </summary>
public record S2C_LobbyDetailDataPayload(
    [property: JsonPropertyName("id")]
    string Id,

    [property: JsonPropertyName("code")]
    string Code,

    [property: JsonPropertyName("status")]
    string Status,

    [property: JsonPropertyName("raceType")]
    string RaceType,

    [property: JsonPropertyName("completedAt")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    string CompletedAt,

    [property: JsonPropertyName("totalMaps")]
    int TotalMaps,

    [property: JsonPropertyName("participantCount")]
    int ParticipantCount,

    [property: JsonPropertyName("hostId")]
    string HostId,

    [property: JsonPropertyName("hostUsername")]
    string HostUsername,

    [property: JsonPropertyName("visibility")]
    string Visibility,

    [property: JsonPropertyName("mapSource")]
    string MapSource,

    [property: JsonPropertyName("finishType")]
    string FinishType,

    [property: JsonPropertyName("finishTimeoutSeconds")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    int? FinishTimeoutSeconds,

    [property: JsonPropertyName("replaysEnabled")]
    bool ReplaysEnabled,

    [property: JsonPropertyName("maxPlayers")]
    int MaxPlayers,

    [property: JsonPropertyName("maps")]
    LobbyDetailMapSummary[] Maps,

    [property: JsonPropertyName("requiredMods")]
    ModEntry[] RequiredMods,

    [property: JsonPropertyName("requiredModsClosure")]
    string[] RequiredModsClosure
);
