/*
 * Pairs a name with a hash string, read and written as JSON fields "name" and "hash".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

public record ModHash(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("hash")] string Hash);
