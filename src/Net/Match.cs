using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>Opponent finished: time and elapsed time.</summary>
public record S2C_OpponentFinishedPayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("timeMs")] long TimeMs,
    [property: JsonPropertyName("elapsedMs")] long ElapsedMs
);

/// <summary>Opponent forfeited.</summary>
public record S2C_OpponentForfeitedPayload(
    [property: JsonPropertyName("matchId")] string MatchId
);

/// <summary>Opponent connection dropped; they have graceSeconds to reconnect.</summary>
public record S2C_OpponentDisconnectedPayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("graceSeconds")] int GraceSeconds
);
