using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

// Local mirror of the server's profile rows, so the mod depends only on the wire format.
public record ProfileMatchSummary([property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("opponentId")] string OpponentId,
    [property: JsonPropertyName("opponentUsername")] string OpponentUsername,
    [property: JsonPropertyName("result")] string Result,
    [property: JsonPropertyName("forfeit")] bool Forfeit,
    // Both may be null when the server withholds them; null is always written to the wire.
    [property: JsonPropertyName("yourTimeMs")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] long? YourTimeMs,
    [property: JsonPropertyName("completedAt")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] long? CompletedAt);

/// <summary>
/// One row per tier in the queue counts. Count has no ignore override, so a zero count is dropped
/// when the serializer's options skip default values.
/// </summary>
public record QueueTierCount([property: JsonPropertyName("tier")] string Tier,
    [property: JsonPropertyName("count")] int Count);

// Avatar choices of a player: Normal holds the normal-face URLs, Deadpan the deadpan ones.
// CreditTitle/CreditBy/CreditUrl identify whose art the avatars are.
public record ProfileAvatar([property: JsonPropertyName("normal")] string[] Normal,
    [property: JsonPropertyName("deadpan")] string[] Deadpan,
    [property: JsonPropertyName("creditTitle")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string CreditTitle,
    [property: JsonPropertyName("creditBy")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string CreditBy,
    [property: JsonPropertyName("creditUrl")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string CreditUrl);

/// <summary>
/// RejectReason is always written, even when null. Status follows the serializer's ignore setting.
/// </summary>
public record ProfileAvatarStatus([property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("rejectReason")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string RejectReason);

/// <summary>
/// FromTier and FromSubTier are always written, even when null. Tier and SubTier have no such
/// override, so they follow the serializer's ignore setting.
/// </summary>
public record RankUp([property: JsonPropertyName("tier")] string Tier,
    [property: JsonPropertyName("subTier")] string SubTier,
    [property: JsonPropertyName("fromTier")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string FromTier,
    [property: JsonPropertyName("fromSubTier")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string FromSubTier);

// Best time for a completion kind, as sent by the server.
public record AchievementBest([property: JsonPropertyName("achievement")] string Achievement,
    [property: JsonPropertyName("timeMs")] long TimeMs);
