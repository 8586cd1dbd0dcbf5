using System.Text.Json.Serialization;
using Celeste.Mod.CelesteRanked;

// JSON payload records for every C2S / S2C message.
//
// These intentionally mirror protocol/SPEC.md field-for-field. If protocol/SPEC.md
// changes, update these (and bump PROTO where breaking). DTOs are append-only at the
// protocol level: new optional fields may be added; existing field semantics and
// required-ness never change without a PROTO bump.
namespace Celeste.Mod.CelesteRanked.Net;

// ---------------------------------------------------------------- server -> client

/// <summary>Sent once after the server accepts `hello`.</summary>
public record S2C_ConnectedPayload(
    [property: JsonPropertyName("playerId")] string PlayerId,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("elo")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] int? Elo,
    [property: JsonPropertyName("tier")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? Tier,
    [property: JsonPropertyName("subTier")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? SubTier,
    [property: JsonPropertyName("rank")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] int? Rank,
    [property: JsonPropertyName("placementMatchesRemaining")] int PlacementMatchesRemaining,
    [property: JsonPropertyName("whitelistOk")] bool WhitelistOk,
    [property: JsonPropertyName("whitelistViolations")] string[] WhitelistViolations,
    [property: JsonPropertyName("lobbyWhitelistOk")] bool LobbyWhitelistOk,
    [property: JsonPropertyName("lobbyWhitelistViolations")] string[] LobbyWhitelistViolations,
    [property: JsonPropertyName("usernameConfirmed")] bool UsernameConfirmed,
    [property: JsonPropertyName("suggestedUsername")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? SuggestedUsername,
    [property: JsonPropertyName("poolVersion")] int PoolVersion,
    [property: JsonPropertyName("configVersion")] int ConfigVersion,
    [property: JsonPropertyName("codeVersion")] int CodeVersion,
    [property: JsonPropertyName("reconnectGraceSeconds")] int ReconnectGraceSeconds,
    [property: JsonPropertyName("activeMatchId")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? ActiveMatchId,
    [property: JsonPropertyName("knownMatchStatus")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? KnownMatchStatus,
    [property: JsonPropertyName("pendingLobbyExit")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] PendingLobbyExit? PendingLobbyExit,
    // Optional. Pool-wide map exclusions.
    // Consumers must treat null or absent as "no exclusions".
    [property: JsonPropertyName("mapPoolExclusions")] string[]? MapPoolExclusions = null
);

/// <summary>
/// Error reply from the server; only code and message are positional without defaults, while
/// inResponseTo, matchId and playerId bind to null when absent. Unlike the nullable fields of
/// S2C_ConnectedPayload, these carry no JsonIgnore(Never), so whether a null is written or omitted
/// follows the serializer options' DefaultIgnoreCondition. Under .NET 8 System.Text.Json, a missing
/// code or message also binds to null despite the non-nullable type, so readers should not assume
/// either is present.
/// </summary>
public record S2C_ErrorPayload(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("inResponseTo")] string? InResponseTo = null,
    [property: JsonPropertyName("matchId")] string? MatchId = null,
    [property: JsonPropertyName("playerId")] string? PlayerId = null
);
