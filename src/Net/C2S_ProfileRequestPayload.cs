/*
 * Asks for a profile by player id or by username, and both default to null.
 */
using System.Text.Json.Serialization;
namespace Celeste.Mod.CelesteRanked.Net;

public record C2S_ProfileRequestPayload(
    [property: JsonPropertyName("playerId")] string? PlayerId  = null,
    [property: JsonPropertyName("username")] string? Username  = null
);
