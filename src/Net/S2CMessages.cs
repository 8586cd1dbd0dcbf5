/*
 * Immutable records that System.Text.Json maps to and from JSON objects. One holds a player's
 * profile: ratings, match record, streaks, avatar and achievement data. The other holds a single
 * page of that player's match summaries. Each constructor parameter is bound to an explicit
 * camelCase key, so renaming a C# parameter does not change the JSON keys.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// Elo, Rank, SeasonPeakElo and NextUsernameChangeAllowedAt are nullable, so null stays distinct
/// from 0. Properties marked JsonIgnore with Condition Never are written even when null, which
/// overrides any serializer-wide setting that drops nulls, so those keys always appear in the
/// output. MapPoolExclusions is the only parameter with a default; if its key is absent during
/// deserialization, the record gets null.
/// </summary>
public record S2C_ProfileDataPayload(
    [property: JsonPropertyName("playerId")]
    string PlayerId,
    [property: JsonPropertyName("username")]
    string Username,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never), JsonPropertyName("country")]
    string Country,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never), JsonPropertyName("pronouns")]
    string Pronouns,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never), JsonPropertyName("elo")]
    int? Elo,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never), JsonPropertyName("tier")]
    string Tier,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never), JsonPropertyName("subTier")]
    string SubTier,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never), JsonPropertyName("rank")]
    int? Rank,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never), JsonPropertyName("seasonPeakElo")]
    int? SeasonPeakElo,
    [property: JsonPropertyName("placementMatchesRemaining")]
    int PlacementMatchesRemaining,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never), JsonPropertyName("nextUsernameChangeAllowedAt")]
    long? NextUsernameChangeAllowedAt,
    [property: JsonPropertyName("wins")]
    int Wins,
    [property: JsonPropertyName("losses")]
    int Losses,
    [property: JsonPropertyName("draws")]
    int Draws,
    [property: JsonPropertyName("forfeits")]
    int Forfeits,
    [property: JsonPropertyName("winRate")]
    float WinRate,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never), JsonPropertyName("headToHead")]
    ProfileHeadToHead HeadToHead,
    [property: JsonPropertyName("recentMatches")]
    ProfileMatchSummary[] RecentMatches,
    [property: JsonPropertyName("currentStreak")]
    int CurrentStreak,
    [property: JsonPropertyName("bestStreak")]
    int BestStreak,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never), JsonPropertyName("avatar")]
    ProfileAvatar Avatar,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never), JsonPropertyName("avatarStatus")]
    ProfileAvatarStatus AvatarStatus,
    [property: JsonPropertyName("achievements")]
    string[] Achievements,
    [property: JsonPropertyName("achievementBests")]
    AchievementBest[] AchievementBests,
    [property: JsonPropertyName("achievementCounts")]
    AchievementCount[] AchievementCounts,
    [property: JsonPropertyName("mapPoolExclusions")]
    string[] MapPoolExclusions = null
);

/// <summary>
/// None of these properties is marked JsonIgnore Never, so a serializer-wide ignore-null setting
/// would leave out a null Matches array when the record is written.
/// </summary>
public record S2C_PlayerMatchesDataPayload(
    [property: JsonPropertyName("playerId")]
    string PlayerId,
    [property: JsonPropertyName("matches")]
    ProfileMatchSummary[] Matches,
    [property: JsonPropertyName("page")]
    int Page,
    [property: JsonPropertyName("totalPages")]
    int TotalPages
);
