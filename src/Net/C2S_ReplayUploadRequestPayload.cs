/*
 * Describes an upload by match id, format and size in bytes. An int size caps this at
 * 2,147,483,647 bytes.
 */
using System.Text.Json.Serialization;
namespace Celeste.Mod.CelesteRanked.Net;

public record C2S_ReplayUploadRequestPayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("format")] string Format,
    [property: JsonPropertyName("sizeBytes")] int SizeBytes
);
