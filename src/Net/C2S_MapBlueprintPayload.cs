/*
 * Pairs a blueprint string with its match id and lobby id. The map index is nullable but has no
 * default, so every caller must pass it, even if only as null.
 */
using System.Text.Json.Serialization;
namespace Celeste.Mod.CelesteRanked.Net;

public record C2S_MapBlueprintPayload(
    [property: JsonPropertyName("matchId")]   string  MatchId,
    [property: JsonPropertyName("blueprint")] string  Blueprint,
    [property: JsonPropertyName("lobbyId")]   string  LobbyId,
    [property: JsonPropertyName("mapIndex")]  int?    MapIndex
);
