/*
 * Carries a map's code, seed, preset and blueprint from the server, plus an error string; each
 * property reads from the camelCase JSON key named on it.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

public record S2C_MapParamsPayload(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("seed")] string Seed,
    [property: JsonPropertyName("preset")] MatchPreset Preset,
    [property: JsonPropertyName("blueprint")] string Blueprint,
    [property: JsonPropertyName("error")] string Error);
