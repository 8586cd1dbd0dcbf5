/*
 * Defines immutable records for messages exchanged as JSON, with each property bound to a fixed
 * camelCase key by JsonPropertyName, so renaming a C# property leaves the wire format unchanged.
 */
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

public record PendingLobbyExit(
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("reason")] string Reason
);

/// <summary>
/// JsonIgnore with Condition Never keeps endsAt in the output even when it is null, overriding any
/// serializer option that drops null values.
/// </summary>
public record SeasonCurrent(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("endsAt"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] long? EndsAt
);

public record SeasonEnded([property: JsonPropertyName("name")] string Name);

public record SeasonNext(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("startsAt")] long StartsAt
);

/// <summary>
/// Message uses the same Never condition, so a notice without text still writes a message key with
/// a null value.
/// </summary>
public record RestartNotice(
    [property: JsonPropertyName("closesAt")] long ClosesAt,
    [property: JsonPropertyName("message"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? Message
);
