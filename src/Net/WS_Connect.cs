/*
 * Defines immutable payload records that a client serializes to JSON with System.Text.Json. Each
 * property carries an explicit camelCase wire name, so renaming a C# parameter does not change the
 * JSON keys. The records only hold data and share no state.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// KnownMatchId is marked never-ignored, so its key is written even when the value is null,
/// regardless of serializer ignore options. The four trailing Steam, link and name fields default
/// to null, so callers may leave them out.
/// </summary>
public record C2S_ConnectPayload(
    [property: JsonPropertyName("modVersion")]
    string ModVersion,

    [property: JsonPropertyName("loadedMods")]
    ModEntry[] LoadedMods,
    
    [property: JsonPropertyName("extraKeep")]
    string[] ExtraKeep,
    
    [property: JsonPropertyName("isRankedInstance")]
    bool IsRankedInstance,
    
    [property: JsonPropertyName("legacyXna")]
    bool LegacyXna,


    [property: JsonPropertyName("knownMatchId"), JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    string KnownMatchId,

    [property: JsonPropertyName("steamTicket")]
    string? SteamTicket = null,

    [property: JsonPropertyName("steamTicketIdentity")]
    string? SteamTicketIdentity = null,

    [property: JsonPropertyName("linkToken")]
    string? LinkToken = null,

    [property: JsonPropertyName("displayName")]
    string? DisplayName = null
);

/// <summary>
/// Wraps the ModHash array under a single "hashes" key.
/// </summary>
public record C2S_ModHashesPayload(
    [property: JsonPropertyName("hashes")]
    ModHash[] Hashes
);
/// <summary>
/// Has no properties, so it serializes as an empty JSON object; only its type tells it apart.
/// </summary>
public record C2S_HeartbeatPayload();

/// <summary>
/// Both ids are non-nullable in C#, but nothing here checks that they are set.
/// </summary>
public record C2S_ChatSendPayload(
    [property: JsonPropertyName("matchId")]
    string MatchId,

    [property: JsonPropertyName("text")]
    string Text,

    [property: JsonPropertyName("lobbyId")]
    string LobbyId
);


/// <summary>
/// Ties suggestion text to a room within one map code and seed; the seed is sent as a string.
/// </summary>
public record C2S_RoomSuggestPayload(
    [property: JsonPropertyName("matchId")] string MatchId,
    [property: JsonPropertyName("room")]    string Room,
    [property: JsonPropertyName("text")]    string Text,
    [property: JsonPropertyName("lobbyId")] string LobbyId,
    [property: JsonPropertyName("mapCode")] string MapCode,
    [property: JsonPropertyName("seed")]    string Seed
);

/// <summary>Pre-match queue join carrying the client's elo snapshot.</summary>
public record C2S_QueueJoinPayload(
    [property: JsonPropertyName("elo")] long Elo
);

/// <summary>Queue tier selection with an optional sub-tier.</summary>
public record C2S_QueueTierPayload(
    [property: JsonPropertyName("tier"), JsonIgnore(Condition = JsonIgnoreCondition.Never)]    string Tier,
    [property: JsonPropertyName("subTier")]                                                  string? SubTier = null
);
