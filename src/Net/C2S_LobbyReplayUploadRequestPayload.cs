/*
 * Describes a replay for one map index of a lobby, with its format string and size in bytes, under
 * camelCase JSON names.
 */
using System.Text.Json.Serialization;
using Celeste.Mod.CelesteRanked.Net;
namespace Celeste.Mod.CelesteRanked.Net;
public record C2S_LobbyReplayUploadRequestPayload(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("mapIndex")] int MapIndex,
    [property: JsonPropertyName("format")] string Format,
    [property: JsonPropertyName("sizeBytes")] int SizeBytes
);
