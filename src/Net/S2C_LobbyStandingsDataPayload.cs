/*
 * Pairs a lobby id with its array of overall standing entries, read from JSON.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;


public record S2C_LobbyStandingsDataPayload(
    [property: JsonPropertyName("lobbyId")]
    string LobbyId,

    [property: JsonPropertyName("standings")]
    LobbyOverallStandingEntry[] Standings
);
