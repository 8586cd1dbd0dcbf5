/*
 * Holds a single required code string, serialized under the JSON key "code".
 */
using System.Text.Json.Serialization;
namespace Celeste.Mod.CelesteRanked.Net;

public record C2S_MapLookupPayload(
    [property: JsonPropertyName("code")] string Code
);
