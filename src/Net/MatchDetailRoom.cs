/*
 * Holds per-room times for both players of a match, and whether the room was skipped.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// Both times are serialized even when null, so an absent time is written as null.
/// </summary>
public record MatchDetailRoom(
    [property: JsonPropertyName("room")] string Room,
    [property: JsonPropertyName("player1TimeMs"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] long? Player1TimeMs,
    [property: JsonPropertyName("player2TimeMs"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] long? Player2TimeMs,
    [property: JsonPropertyName("skipped")] bool Skipped
);
