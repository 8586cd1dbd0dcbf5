using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// Head-to-head wins / losses / draws block on a profile, parsed from the
/// server's JSON response.
/// </summary>
/// <param name="Wins">Count of wins.</param>
/// <param name="Losses">Count of losses.</param>
/// <param name="Draws">Count of draws.</param>
/// <param name="Total">Total count as reported by the server.</param>
public record ProfileHeadToHead(
    [property: JsonPropertyName("wins")] int Wins,
    [property: JsonPropertyName("losses")] int Losses,
    [property: JsonPropertyName("draws")] int Draws,
    [property: JsonPropertyName("total")] int Total
);
