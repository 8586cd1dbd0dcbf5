/*
 * Holds the mods reported for one player in one lobby, bound from JSON by the attribute names.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;


public record S2C_LobbyPlayerModsDataPayload(
    [property: JsonPropertyName("lobbyId")]
    string LobbyId,

    [property: JsonPropertyName("playerId")]
    string PlayerId,

    [property: JsonPropertyName("username")]
    string Username,

    [property: JsonPropertyName("mods")]
    ModEntry[] Mods
);
