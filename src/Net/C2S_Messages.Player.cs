/*
 * Player-related request records for the server, serialized by System.Text.Json under camelCase
 * keys set through JsonPropertyName: country, map-pool exclusions, username checks, match lookups
 * and reports.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// Country is serialized even when null, overriding any serializer option that omits null values.
/// </summary>
public record C2S_SetCountryPayload(
    [property: JsonPropertyName("country"), JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    string Country
);

public record C2S_SetMapPoolPayload(
    [property: JsonPropertyName("excluded")]
    string[] Excluded
);

public record C2S_UsernameCheckPayload(
    [property: JsonPropertyName("username")]
    string Username
);

public record C2S_MatchDetailRequestPayload(
    [property: JsonPropertyName("matchId")]
    string MatchId
);

public record C2S_PlayerMatchesRequestPayload(
    [property: JsonPropertyName("playerId")]
    string PlayerId,
    [property: JsonPropertyName("page")]
    int? Page = null
);

public record C2S_PlayerReportPayload(
    [property: JsonPropertyName("playerId")]
    string PlayerId,
    [property: JsonPropertyName("reason")]
    string Reason
);
