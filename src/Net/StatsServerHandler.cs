/*
 * Declares immutable records for the JSON bodies of server-to-client messages: match details,
 * username checks and changes, avatar links, achievement unlocks, and lobby creation and listing.
 * Each positional parameter is mapped to a camelCase JSON key through JsonPropertyName, so
 * System.Text.Json reads and writes these names whatever the C# property casing.
 */
namespace Celeste.Mod.CelesteRanked.Net
{
    /// <summary>
    /// The four nullable fields use JsonIgnore with the Never condition, so they are always
    /// written, as explicit null when empty, even if serializer options would otherwise omit nulls.
    /// </summary>
    public record S2C_MatchDetailDataPayload(
        [property: System.Text.Json.Serialization.JsonPropertyName("matchId")] string MatchId,
        [property: System.Text.Json.Serialization.JsonPropertyName("completedAt"), System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)] long? CompletedAt,
        [property: System.Text.Json.Serialization.JsonPropertyName("winnerId"), System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)] string WinnerId,
        [property: System.Text.Json.Serialization.JsonPropertyName("forfeiterId"), System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)] string ForfeiterId,
        [property: System.Text.Json.Serialization.JsonPropertyName("mapCode"), System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)] string MapCode,
        [property: System.Text.Json.Serialization.JsonPropertyName("player1")] MatchDetailPlayer Player1,
        [property: System.Text.Json.Serialization.JsonPropertyName("player2")] MatchDetailPlayer Player2,
        [property: System.Text.Json.Serialization.JsonPropertyName("rooms")] MatchDetailRoom[] Rooms,
        [property: System.Text.Json.Serialization.JsonPropertyName("player1HasReplay")] bool Player1HasReplay,
        [property: System.Text.Json.Serialization.JsonPropertyName("player2HasReplay")] bool Player2HasReplay
    );
    /// <summary>
    /// Reason defaults to null, so it can be left out when constructing the record. It lacks the
    /// Never condition, so options that skip nulls would drop it from the output.
    /// </summary>
    public record S2C_UsernameAvailabilityPayload(
        [property: System.Text.Json.Serialization.JsonPropertyName("username")] string Username,
        [property: System.Text.Json.Serialization.JsonPropertyName("available")] bool Available,
        [property: System.Text.Json.Serialization.JsonPropertyName("reason")] string Reason = null
    );
    /// <summary>
    /// NextChangeAllowedAt is a non-nullable long, so a missing JSON field deserializes to 0.
    /// </summary>
    public record S2C_UsernameSetPayload(
        [property: System.Text.Json.Serialization.JsonPropertyName("username")] string Username,
        [property: System.Text.Json.Serialization.JsonPropertyName("nextChangeAllowedAt")] long NextChangeAllowedAt
    );
    public record S2C_AvatarLinkPayload(
        [property: System.Text.Json.Serialization.JsonPropertyName("url")] string Url,
        [property: System.Text.Json.Serialization.JsonPropertyName("expiresAt")] long ExpiresAt
    );
    public record S2C_AchievementsUnlockedPayload(
        [property: System.Text.Json.Serialization.JsonPropertyName("achievements")] AchievementCount[] Achievements
    );
    public record S2C_LobbyCreatedPayload(
        [property: System.Text.Json.Serialization.JsonPropertyName("lobbyId")] string LobbyId,
        [property: System.Text.Json.Serialization.JsonPropertyName("code")] string Code
    );
    /// <summary>
    /// Rooms here holds LobbyListEntry items, while the match detail Rooms holds MatchDetailRoom
    /// items, though both use the JSON key rooms.
    /// </summary>
    public record S2C_LobbyListDataPayload(
        [property: System.Text.Json.Serialization.JsonPropertyName("rooms")] LobbyListEntry[] Rooms
    );
}
