/*
 * Describes a match preset as a JSON-serializable record whose properties map to camelCase keys
 * via JsonPropertyName; the filter fields are strings while the three version fields are integers.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// ExcludedMaps is the only optional parameter, and leaving it out makes it null rather than an
/// empty array, so callers must handle null.
/// </summary>
public record MatchPreset(
    [property: JsonPropertyName("tier")] string Tier,
    [property: JsonPropertyName("subTier")] string SubTier,
    [property: JsonPropertyName("dashes")] string Dashes,
    [property: JsonPropertyName("strawberries")] string Strawberries,
    [property: JsonPropertyName("length")] string Length,
    [property: JsonPropertyName("difficulty")] string Difficulty,
    [property: JsonPropertyName("poolVersion")] int PoolVersion,
    [property: JsonPropertyName("configVersion")] int ConfigVersion,
    [property: JsonPropertyName("codeVersion")] int CodeVersion,
    [property: JsonPropertyName("excludedMaps")] string[]? ExcludedMaps = null
);
