using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// One row of the leaderboard, parsed from the server's JSON response.
/// </summary>
/// <param name="Rank">Position number from the server, or <c>null</c> when the row has none.</param>
/// <param name="Player">Player identity and standings, nested under <c>player</c>.</param>
/// <param name="WinRate">Win rate of the player.</param>
public record LeaderboardEntry(
    [property: JsonPropertyName("rank"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] int? Rank,
    [property: JsonPropertyName("player")] LeaderboardPlayer Player,
    [property: JsonPropertyName("winRate")] float WinRate
);

/// <summary>
/// Player identity + standings nested inside <see cref="LeaderboardEntry.Player"/>.
/// </summary>
/// <param name="Id">The player's id.</param>
/// <param name="Username">Current display name. May be null.</param>
/// <param name="Country">Country of the player, or null if unset.</param>
/// <param name="Elo">Current ELO rating, or null.</param>
/// <param name="Tier">Tier classification, or null.</param>
/// <param name="SubTier">Sub-tier classification, or null.</param>
/// <param name="Wins">Count of wins.</param>
/// <param name="Losses">Count of losses.</param>
/// <param name="Draws">Count of draws.</param>
/// <param name="Forfeits">Count of forfeits.</param>
public record LeaderboardPlayer(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("country"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] string Country,
    [property: JsonPropertyName("elo"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] int? Elo,
    [property: JsonPropertyName("tier"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] string Tier,
    [property: JsonPropertyName("subTier"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] string SubTier,
    [property: JsonPropertyName("wins")] int Wins,
    [property: JsonPropertyName("losses")] int Losses,
    [property: JsonPropertyName("draws")] int Draws,
    [property: JsonPropertyName("forfeits")] int Forfeits
);
