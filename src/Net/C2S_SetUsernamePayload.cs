/*
 * Holds one required username string, serialized under the JSON key "username".
 */
using System.Text.Json.Serialization;
namespace Celeste.Mod.CelesteRanked.Net;

public record C2S_SetUsernamePayload(
    [property: JsonPropertyName("username")] string Username
);
