/*
 * Pronouns is nullable, so this record can carry null as well as text.
 */
using System.Text.Json.Serialization;
namespace Celeste.Mod.CelesteRanked.Net;

public record C2S_SetPronounsPayload(
    [property: JsonPropertyName("pronouns")] string? Pronouns
);
