/*
 * Builds and reads JSON messages shaped as type, payload and ts, using camelCase names and leaving
 * out nulls when writing. Serialize stamps ts with the current UTC Unix milliseconds. Deserialize
 * keeps payload as raw JSON, so DeserializePayload can convert it once type is known.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

public record WsEnvelope(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("payload")] JsonElement? Payload,
    [property: JsonPropertyName("ts")] long Ts);

public static class WsSerializer
{
    public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Serialize<T>(string type, T payload) =>
        JsonSerializer.Serialize(new
        {
            type,
            payload,
            ts = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        }, Options);

    public static WsEnvelope Deserialize(string json) =>
        JsonSerializer.Deserialize<WsEnvelope>(json, Options);

    public static T DeserializePayload<T>(JsonElement? e) =>
        e is null ? default : JsonSerializer.Deserialize<T>(e.Value.GetRawText(), Options);
}
