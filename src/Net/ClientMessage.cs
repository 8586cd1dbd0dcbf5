/*
 * Immutable records for the messages the server sends to the client, all keyed by a match id. The
 * property-targeted JsonPropertyName attributes bind each PascalCase constructor parameter to a
 * camelCase JSON field, so the wire names must match these strings exactly.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net
{

    // Server → Client payloads

    public record S2C_OpponentReconnectedPayload(
        [property: JsonPropertyName("matchId")] string MatchId
    );

    /// <summary>
    /// Carries nothing beyond the match id.
    /// </summary>
    public record S2C_DrawOfferedPayload(
        [property: JsonPropertyName("matchId")] string MatchId
    );

    public record S2C_DrawDeclinedPayload(
        [property: JsonPropertyName("matchId")] string MatchId
    );

    /// <summary>
    /// Names the room both by numeric index and by name, and adds the offering player's username.
    /// </summary>
    public record S2C_SkipRoomOfferedPayload(
        [property: JsonPropertyName("matchId")] string MatchId,
        [property: JsonPropertyName("roomIndex")] int RoomIndex,
        [property: JsonPropertyName("roomName")] string RoomName,
        [property: JsonPropertyName("fromUsername")] string FromUsername
    );

    /// <summary>
    /// Accepted and Cancelled are two independent booleans.
    /// </summary>
    public record S2C_SkipRoomResolvedPayload(
        [property: JsonPropertyName("matchId")] string MatchId,
        [property: JsonPropertyName("roomIndex")] int RoomIndex,
        [property: JsonPropertyName("roomName")] string RoomName,
        [property: JsonPropertyName("accepted")] bool Accepted,
        [property: JsonPropertyName("cancelled")] bool Cancelled
    );

    /// <summary>
    /// Gives a free-text reason string.
    /// </summary>
    public record S2C_SkipRoomRefusedPayload(
        [property: JsonPropertyName("matchId")] string MatchId,
        [property: JsonPropertyName("roomIndex")] int RoomIndex,
        [property: JsonPropertyName("reason")] string Reason
    );

    /// <summary>
    /// Names a player by username.
    /// </summary>
    public record S2C_OpponentLeftResultsPayload(
        [property: JsonPropertyName("matchId")] string MatchId,
        [property: JsonPropertyName("username")] string Username
    );
}
