/*
 * Records that map lobby JSON payloads to C# through System.Text.Json, with each property's wire
 * name fixed by JsonPropertyName so the camelCase keys do not depend on serializer naming options.
 * LobbyState nests lobby settings, participants and required mods, while LobbyMapResultEntry holds
 * one player's outcome on a map and may carry LobbyRoomSplit entries.
 */
using Celeste.Mod.CelesteRanked.Net;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Net.Http.Headers;

namespace Celeste.Mod.CelesteRanked.Net {
    /// <summary>
    /// FinishTimeoutSeconds uses JsonIgnoreCondition.Never, so serialization always writes the key,
    /// as null when unset, even if the options ignore null values.
    /// </summary>
    public record LobbyState(
        [property: JsonPropertyName("lobbyId")] string LobbyId,
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("visibility")] string Visibility,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("hostId")] string HostId,
        [property: JsonPropertyName("mapSource")] string MapSource,
        [property: JsonPropertyName("mapSettings")] LobbyMapSettings MapSettings,
        [property: JsonPropertyName("finishType")] string FinishType,
        [property: JsonPropertyName("finishTimeoutSeconds"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] int? FinishTimeoutSeconds,
        [property: JsonPropertyName("replaysEnabled")] bool ReplaysEnabled,
        [property: JsonPropertyName("maxPlayers")] int MaxPlayers,
        [property: JsonPropertyName("raceType")] string RaceType,
        [property: JsonPropertyName("totalMaps")] int TotalMaps,
        [property: JsonPropertyName("currentMapIndex")] int CurrentMapIndex,
        [property: JsonPropertyName("participants")] LobbyParticipantInfo[] Participants,
        [property: JsonPropertyName("requiredMods")] ModEntry[] RequiredMods,
        [property: JsonPropertyName("requiredModsClosure")] string[] RequiredModsClosure
    );

    /// <summary>
    /// Placement and TimeMs are always written, even when null. Points, RoomSplits and HasReplay
    /// default to null when omitted from the constructor or the JSON, and serializer options that
    /// ignore null values may leave them out.
    /// </summary>
    public record LobbyMapResultEntry(
        [property: JsonPropertyName("playerId")] string PlayerId,
        [property: JsonPropertyName("username")] string Username,
        [property: JsonPropertyName("placement"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] int? Placement,
        [property: JsonPropertyName("timeMs"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] long? TimeMs,
        [property: JsonPropertyName("deaths")] int Deaths,
        [property: JsonPropertyName("strawberries")] int Strawberries,
        [property: JsonPropertyName("points")] int? Points = null,
        [property: JsonPropertyName("roomSplits")] LobbyRoomSplit[]? RoomSplits = null,
        [property: JsonPropertyName("hasReplay")] bool? HasReplay = null
    );

    /// <summary>
    /// Skipped is optional and stays null when the payload omits it, so null means not reported
    /// rather than false.
    /// </summary>
    public record LobbyRoomSplit(
        [property: JsonPropertyName("roomName")] string RoomName,
        [property: JsonPropertyName("timeMs")] long TimeMs,
        [property: JsonPropertyName("skipped")] bool? Skipped = null
    );
    }
