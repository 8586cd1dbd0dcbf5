/*
 * Immutable records for chat, season status, heartbeat and queue messages; System.Text.Json maps
 * each camelCase JSON key to the property named in its attribute, so renaming a C# member leaves
 * the wire format unchanged.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

public record S2C_ChatMessagePayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("playerId")] string PlayerId,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("sentAt")] long SentAt
);

public record S2C_ChatBlockedPayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("playerId")] string PlayerId,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("permanent")] bool Permanent
);

/// <summary>
/// Nullable members marked JsonIgnore Never are always written, as explicit null when unset, even
/// if the serializer options skip null values.
/// </summary>
public record S2C_SeasonStatusPayload(
    [property: JsonPropertyName("current")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] SeasonCurrent? Current,
    [property: JsonPropertyName("ended")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] SeasonEnded? Ended,
    [property: JsonPropertyName("next")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] SeasonNext? Next,
    [property: JsonPropertyName("queueOpen")] bool QueueOpen,
    [property: JsonPropertyName("lobbiesOpen")] bool LobbiesOpen,
    [property: JsonPropertyName("lobbiesCloseAt")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] long? LobbiesCloseAt,
    [property: JsonPropertyName("restart")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] RestartNotice? Restart
);

/// <summary>
/// With no members, this serializes as an empty JSON object.
/// </summary>
public record S2C_HeartbeatAckPayload();

/// <summary>
/// TierPick defaults to null, so JSON without a tierPick key still deserializes.
/// </summary>
public record S2C_QueueJoinedPayload(
    [property: JsonPropertyName("queueSize")] int QueueSize,
    [property: JsonPropertyName("tierPick")] TierEloMultiplier[]? TierPick = null
);

/// <summary>
/// InQueue defaults to null, so it has three states: true, false, or not sent.
/// </summary>
public record S2C_QueueStatsPayload(
    [property: JsonPropertyName("total")] int Total,
    [property: JsonPropertyName("tiers")] QueueTierCount[] Tiers,
    [property: JsonPropertyName("inQueue")] bool? InQueue = null
);
