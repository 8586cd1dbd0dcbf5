/*
 * Record binding four JSON string fields (matchId, format, uploadUrl, replayId) to properties.
 * None has a default, so building it in code needs all four.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

public record S2C_ReplayUploadUrlPayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("format")] string Format,
    [property: JsonPropertyName("uploadUrl")] string UploadUrl,
    [property: JsonPropertyName("replayId")] string ReplayId);
