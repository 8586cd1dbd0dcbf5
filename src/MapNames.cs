using System;
using System.Collections.Generic;
using Monocle;
using Celeste.Mod.CelesteRanked.Mods;

namespace Celeste.Mod.CelesteRanked;

public static class MapNames
{
    // Splits a server room path at its A/B/C side marker: the chapter sid before it,
    // the side letter, and the room after it.
    public static (string Chapter, char Side, string Room) ParseRoom(string rawRoomName)
    {
        string[] segments = rawRoomName.Split('/');
        int sideIndex = Array.FindIndex(segments, p => p is "A" or "B" or "C");
        // Covers a missing marker (-1), a marker with no chapter before it (0) and one with no
        // room after it (last). Example: "Celeste/1-ForsakenCity/B/a-00" gives
        // ("Celeste/1-ForsakenCity", 'B', "a-00").
        if (sideIndex <= 0 || sideIndex == segments.Length - 1) return (null, 'A', rawRoomName);
        return (string.Join("/", segments, 0, sideIndex), segments[sideIndex][0],
            string.Join("/", segments, sideIndex + 1, segments.Length - sideIndex - 1));
    }

    // Without a side marker the fallback chapter sid applies; with neither, the raw name stays.
    private static (string map, string rest) Split(string rawRoomName, string fallbackChapterSid = null)
    {
        var (chapter, side, rest) = ParseRoom(rawRoomName);
        // An empty fallback counts as none.
        chapter ??= string.IsNullOrEmpty(fallbackChapterSid) ? null : fallbackChapterSid;
        // With no chapter, the raw name is the map and the room part is empty, so RoomName returns
        // it unchanged.
        if (chapter == null) return (rawRoomName, "");
        return (MapName(chapter, side), WithoutRoomCount(rest));
    }

    // A trailing all-digit segment is dropped from the room name.
    private static string WithoutRoomCount(string room)
    {
        int slash = room.LastIndexOf('/');
        // The name is kept when there is no slash, the slash leads or trails, or the last segment
        // has a non-digit. Example: "a-00/3" becomes "a-00".
        if (slash <= 0 || slash == room.Length - 1 ||
            room.AsSpan(slash + 1).IndexOfAnyExceptInRange('0', '9') >= 0) return room;
        return room[..slash];
    }

    /// <summary>
    /// The fixed vanilla names take precedence over the area data.
    /// </summary>
    public static string MapName(string sid) =>
        !string.IsNullOrEmpty(sid) && DisplayNames.TryGetValue(sid, out var name) ? name : OwnMapName(sid);

    // The map's own display name from its area data, else the installed mod's name
    // for a path-like sid, else the sid itself.
    public static string OwnMapName(string sid)
    {
        // A null sid gives "", and an empty sid stays empty.
        if (string.IsNullOrEmpty(sid)) return sid ?? "";
        if (AreaData.Get(sid) is { } area)
            return area.Name.DialogCleanOrNull(null) ?? area.Name.SpacedPascalCase();
        return sid.Contains('/') ? ScanInstalledMods.Find(sid)?.DisplayName ?? sid : sid;
    }

    // A lobby label may end in a " [X]" side tag; strip it back to the sid and side.
    public static string LobbyMapName(string label) =>
        label is { Length: > 4 } && label.EndsWith(']') && label[^4..^2] == " ["
            ? MapName(label[..^4], label[^2]) : MapName(label);

    // Side A stays bare, other sides append their letter.
    public static string MapName(string sid, char side) =>
        side == 'A' ? MapName(sid) : $"{MapName(sid)} {side}";

    public static string RoomName(string rawRoomName, string chapterSid = null)
    {
        var (map, rest) = Split(rawRoomName, chapterSid);
        // Example: "Celeste: Forsaken City B - a-00"; with no room part only the map name is
        // returned.
        return rest.Length > 0 ? map + " - " + rest : map;
    }

    /// <summary>
    /// Outside a Level there is no fallback chapter.
    /// </summary>
    public static string RoomNameHere(string rawRoomName) =>
        RoomName(rawRoomName, (Engine.Scene as Level)?.Session.Area.SID);

    private static readonly Dictionary<string, string> DisplayNames = new()
    {
        ["Celeste/0-Intro"] = "Celeste: Prologue",
        ["Celeste/1-ForsakenCity"] = "Celeste: Forsaken City",
        ["Celeste/2-OldSite"] = "Celeste: Old Site",
        ["Celeste/3-CelestialResort"] = "Celeste: Celestial Resort",
        ["Celeste/4-GoldenRidge"] = "Celeste: Golden Ridge",
        ["Celeste/5-MirrorTemple"] = "Celeste: Mirror Temple",
        ["Celeste/6-Reflection"] = "Celeste: Reflection",
        ["Celeste/7-Summit"] = "Celeste: The Summit",
        ["Celeste/8-Epilogue"] = "Celeste: Epilogue",
        ["Celeste/9-Core"] = "Celeste: Core",
        ["Celeste/LostLevels"] = "Celeste: Farewell",
    };

    /// <summary>
    /// The same sids as the DisplayNames keys, in chapter order.
    /// </summary>
    public static readonly string[] VanillaChapterSids =
    {
        "Celeste/0-Intro", "Celeste/1-ForsakenCity", "Celeste/2-OldSite", "Celeste/3-CelestialResort",
        "Celeste/4-GoldenRidge", "Celeste/5-MirrorTemple", "Celeste/6-Reflection", "Celeste/7-Summit",
        "Celeste/8-Epilogue", "Celeste/9-Core", "Celeste/LostLevels",
    };
}
