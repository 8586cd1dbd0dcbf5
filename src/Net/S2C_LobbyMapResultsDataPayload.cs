/*
 * Immutable record that System.Text.Json maps to and from a JSON object with the results for one
 * map in a lobby, using lowercase-first property names.
 */
namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// The JsonIgnore with Condition Never keeps mapCode in the output even when it is null, overriding
/// any serializer-wide setting that drops null values.
/// </summary>
public record class S2C_LobbyMapResultsDataPayload([property: System.Text.Json.Serialization.JsonPropertyName("lobbyId")] string LobbyId, [property: System.Text.Json.Serialization.JsonPropertyName("mapIndex")] int MapIndex, [property: System.Text.Json.Serialization.JsonPropertyName("label")] string Label, [property: System.Text.Json.Serialization.JsonPropertyName("mapCode")] [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)] string MapCode, [property: System.Text.Json.Serialization.JsonPropertyName("results")] LobbyMapResultEntry[] Results);
