/*
 * Console commands that build test maps through the ranked generator, list pool maps, config rooms
 * and rooms that can't be mirrored, and move around inside a built test map. The generating
 * commands pass Ready, parse console text into a TestGenerationSpec plus dashes and generation
 * params, and hand off to Generate. Generate swaps the generator's OnSuccess/OnError for its own
 * and sets Waiting, so the Engine.Update hook from Load polls RankedMapGenerator.Check. Both
 * callbacks call Restore to put the previous handlers back and clear Waiting. On success the built
 * area's SID is kept, and Active compares the current level against it, so ranked_spawn and
 * ranked_skip only act inside that map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.CelesteRanked.Generation;
using MMLogger = global::Celeste.Mod.Logger;
using MMLogLevel = global::Celeste.Mod.LogLevel;
using Celeste.Mod.CelesteRanked.Match;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.Diagnostics;

// Builds test maps through the real generator from the in-game console. ranked_gen steers start room, forced rooms, key rooms, chapters, dashes, difficulty, length, seed and mirroring.
// ranked_room builds a single room the way the generator has it.
internal static class TestMaps
{
    /// <summary>
    /// SID of the last test map built; set only on success and never cleared here, so Active is
    /// true again whenever that area is loaded later.
    /// </summary>
    private static string? _testSid;

    /// <summary>
    /// handlers that were installed before a test generation; Restore writes them back, and Ready
    /// refuses while Waiting so a second Generate can't overwrite them with the test handlers.
    /// </summary>
    private static Action<AreaKey>? _prevSuccess;
    private static Action<Exception>? _prevError;

    // a test map generation is in progress
    public static bool Waiting { get; private set; }
    /// <summary>
    /// true only when the scene is a Level whose area SID equals the stored test SID.
    /// </summary>
    public static bool Active => _testSid != null && Engine.Scene is Level level && level.Session.Area.SID == _testSid;

    public static void Load() => On.Monocle.Engine.Update += OnEngineUpdate;
    public static void Unload() => On.Monocle.Engine.Update -= OnEngineUpdate;

    /// <summary>
    /// orig runs first, then the generator is polled each frame only while a test generation is
    /// waiting.
    /// </summary>
    private static void OnEngineUpdate(On.Monocle.Engine.orig_Update orig, Monocle.Engine self, GameTime gameTime)
    {
        orig(self, gameTime);

        if (Waiting) RankedMapGenerator.Check();
    }

    [Command("ranked_rooms", "list a map's config rooms: ranked_rooms <map>, example: ranked_rooms 7a, Beginner/Abby@b")]
    private static void RoomsCommand(string chapter = "")
    {
        if (!Ready()) return;

        if (!TryParseChapter(chapter, out string sid, out AreaMode mode, out string error))
        {
            Engine.Commands.Log(error);
            return;
        }

        // reloads configs so AllRooms reflects them before filtering by SID and side.
        RankedMapGenerator.LoadConfigs();

        // rooms sharing a level name get a #n suffix from the second one on, the same numbering
        // ranked_room takes as #copy; two entries for b-05 list as "b-05  b-05#1".
        var counts = new Dictionary<string, int>();
        var labels = new List<string>();
        foreach (StaticRoom r in RandoLogic.AllRooms.Where(r => r.Area.SID == sid && r.Area.Mode == mode))
        {
            int n = counts.TryGetValue(r.Level.Name, out int c) ? c : 0;
            counts[r.Level.Name] = n + 1;
            labels.Add(r.Level.Name + (n > 0 ? $"#{n}" : "") + (r.Hub ? " (hub)" : ""));
        }

        Engine.Commands.Log(labels.Count == 0
            ? $"no config rooms for {sid} {mode}"
            : string.Join("  ", labels));
    }

    [Command("ranked_spawn", "in test map, move to a spawn of the room: ranked_spawn [left|right|up|down|<number>]")]
    private static void SpawnCommand(string which = "")
    {
        if (!Active || Engine.Scene is not Level level) { Engine.Commands.Log("only works inside a test map"); return; }

        List<Vector2> spawns = level.Session.LevelData.Spawns;
        Vector2 origin = level.Session.LevelData.Position;
        if (spawns.Count == 0) { Engine.Commands.Log("this room has no spawns"); return; }

        if (which.Length == 0)
        {
            // without an argument, spawns are listed relative to the room origin, rounded: a spawn
            // at (1040,200) in a room at (1000,160) shows "0: (40,40)".
            Engine.Commands.Log(string.Join("  ", spawns.Select((s, i) => $"{i}: ({s.X - origin.X:F0},{s.Y - origin.Y:F0})")));
            return;
        }

        // left/right pick the smallest/largest X, up/down the smallest/largest Y since Y grows
        // downward; a number must lie in 0..Count-1, anything else gives null.
        Vector2? target = which.ToLowerInvariant() switch
        {
            "left" => spawns.MinBy(s => s.X),
            "right" => spawns.MaxBy(s => s.X),
            "up" or "top" => spawns.MinBy(s => s.Y),
            "down" or "bottom" => spawns.MaxBy(s => s.Y),
            _ => int.TryParse(which, out int n) && n >= 0 && n < spawns.Count ? spawns[n] : null,
        };
        if (target is not Vector2 pos) { Engine.Commands.Log($"'{which}' isn't left, right, up, down or a spawn number (0-{spawns.Count - 1})"); return; }

        // the respawn point follows the chosen spawn too
        level.Session.RespawnPoint = pos;

        // with no player entity only the respawn point moves; otherwise speed is zeroed so no
        // momentum carries over and the camera snaps to the new target.
        var player = level.Tracker.GetEntity<Player>();
        if (player != null)
        {
            player.Position = pos;
            player.Speed = Vector2.Zero;
            level.Camera.Position = player.CameraTarget;
        }
    }

    [Command("ranked_skip", "skip current room when in test map")]
    private static void SkipCommand()
    {
        if (!Active || Engine.Scene is not Level level) { Engine.Commands.Log("only works inside a test map"); return; }

        string room = level.Session.Level;
        // WarpPast returns true once the warp happened, ending the command here.
        if (RoomSkip.WarpPast(level, room)) return;

        // the warp didn't work yet, keep trying until it does
        var runner = new Entity { Tag = Tags.Global | Tags.Persistent };
        runner.Add(new Coroutine(RetrySkip(level, room, runner)));
        level.Add(runner);
    }

    private static IEnumerator RetrySkip(Level level, string room, Entity self)
    {
        // tries once per frame and stops as soon as the scene or room changes or the warp
        // succeeds, then the runner removes itself.
        while (Engine.Scene == level && level.Session.Level == room && !RoomSkip.WarpPast(level, room))
            yield return null;

        self.RemoveSelf();
    }

    [Command("ranked_room", "build one room as the generator has it: ranked_room <chapter><side>:<room>[#copy] [dashes 0-2] [difficulty] [mirror]")]
    private static void RoomCommand(string room = "", string a = "", string b = "", string c = "")
    {
        if (!Ready()) return;

        RankedMapGenerator.LoadConfigs();

        // up to three optional arguments; "mirror" can sit anywhere and is removed first, the rest
        // are positional: "ranked_room 7a:d-05 mirror 2" gives dashes "2" and the default
        // difficulty "D18".
        var rest = new List<string> { a, b, c }.Where(x => x.Length > 0).ToList();
        bool mirror = rest.RemoveAll(x => x.Equals("mirror", StringComparison.OrdinalIgnoreCase)) > 0;
        string dashesText = rest.Count > 0 ? rest[0] : "1";
        string difficultyText = rest.Count > 1 ? rest[1] : "D18";

        // the parsers run in order and stop at the first failure, whose message is logged.
        if (!TryParseRoom(room, out TestRoom testRoom, out string error)
            || !TryParseDashes(dashesText, out NumDashes dashes, out error)
            || !TryParseDifficulty(difficultyText, out Difficulty difficulty, out error))
        { Engine.Commands.Log(error); return; }

        // mirroring is refused early only when the first matching config has a blocker; with no
        // config found it goes ahead.
        if (mirror)
        {
            StaticRoom? config = RandoLogic.AllRooms.FirstOrDefault(testRoom.Matches);
            if (config != null && RoomMirror.Blocker(config) is string blocker) { Engine.Commands.Log($"{testRoom} cant be mirrored: {blocker}"); return; }
        }

        var spec = new TestGenerationSpec
        {
            StartRoom = testRoom,
            SingleRoom = true,
            MirrorChance = mirror ? 100 : 0,
        };

        // each room build gets a fresh seed and short length.
        Generate(spec, NewSeed(), dashes, new TierGenerationParams(MapLength.Short, difficulty));
    }

    [Command("ranked_gen", "build a test map: ranked_gen [start=7a:d-05] [force=7a:d-05,9a:b-05#1] [key=5a:b-21] [chapters=7a,9a] [dashes=1] [difficulty=D13] [length=short] [seed=abc] [mirror=off|on|all|0-100]")]
    private static void GenCommand(string a = "", string b = "", string c = "", string d = "", string e = "", string f = "",
        string g = "", string h = "", string i = "", string j = "", string k = "", string l = "", string m = "", string n = "", string o = "", string p = "")
    {
        if (!Ready()) return;

        RankedMapGenerator.LoadConfigs();

        // each option is name=value; the console splits values at commas (chapters=7a,9a), so a piece without '=' is joined back onto the previous one
        var spec = new TestGenerationSpec();
        NumDashes dashes = NumDashes.One;
        Difficulty difficulty = Difficulty.D10;
        MapLength length = MapLength.Short;
        string seed = NewSeed();

        var options = new List<string>();
        foreach (string option in new[] { a, b, c, d, e, f, g, h, i, j, k, l, m, n, o, p }.Where(x => x.Length > 0))
        {
            // "chapters=7a,9a dashes=2" arrives as "chapters=7a", "9a", "dashes=2" and becomes
            // "chapters=7a,9a" and "dashes=2"; a first piece without '=' is kept as is and then
            // fails the check below.
            if (option.Contains('=') || options.Count == 0) options.Add(option);
            else options[^1] += "," + option;
        }

        foreach (string option in options)
        {
            // split limit 2 keeps any further '=' inside the value.
            string[] kv = option.Split('=', 2);
            if (kv.Length != 2) { Engine.Commands.Log($"'{option}' should look like option=value"); return; }

            string value = kv[1];
            string error = "";
            // parsers write straight into the spec or the locals; a repeated start or dashes
            // overwrites, while force, key and chapters append to their lists.
            bool ok = kv[0].ToLowerInvariant() switch
            {
                "start" => TryParseRoom(value, out spec.StartRoom!, out error),
                "force" => TryParseRooms(value, spec.ForcedRooms, out error),
                "key" => TryParseRooms(value, spec.KeyRooms, out error),
                "chapters" => TryParseChapters(value, spec.Maps, out error),
                "dashes" => TryParseDashes(value, out dashes, out error),
                "difficulty" => TryParseDifficulty(value, out difficulty, out error),
                "length" => TryParseEnum(value, out length, out error),
                "seed" => (seed = value).Length > 0,
                "mirror" => TryParseChance("mirror", value, out spec.MirrorChance, out error),
                _ => Fail($"unknown option '{kv[0]}'", out error),
            };
            if (!ok) { Engine.Commands.Log(error); return; }
        }

        // the spec fills from the given chapters only when at least one was given.
        spec.FillAvailable = spec.Maps.Count > 0;
        Generate(spec, seed, dashes, new TierGenerationParams(length, difficulty));
    }

    private static void Generate(TestGenerationSpec spec, string seed, NumDashes dashes, TierGenerationParams genParams)
    {
        // current handlers are saved before being replaced, for Restore.
        _prevSuccess = RankedMapGenerator.OnSuccess;
        _prevError = RankedMapGenerator.OnError;

        RankedMapGenerator.OnSuccess = key =>
        {
            // Restore runs first so Waiting is false and the old handlers are back before entering
            // the area.
            Restore();
            // a null SID from an unknown key leaves Active false.
            _testSid = AreaData.Get(key)?.SID;
            MMLogger.Log(MMLogLevel.Info, "CelesteRanked", $"[TestMaps] built seed {seed}, entering");
            RankedMapGenerator.EnterGeneratedArea(key);
        };

        RankedMapGenerator.OnError = ex =>
        {
            Restore();
            Engine.Commands.Log("generation failed: " + ex.Message);
            MMLogger.Log(MMLogLevel.Warn, "CelesteRanked", $"[TestMaps] seed {seed} failed: {ex.Message}");
        };

        // Waiting is set before StartGeneration so the update hook starts polling.
        Waiting = true;
        Engine.Commands.Log($"generating test map (seed {seed})...");
        RankedMapGenerator.StartGeneration(seed, genParams, GenerationVersions.Current, dashes, "None", null, spec);
    }

    private static void Restore()
    {
        Waiting = false;
        RankedMapGenerator.OnSuccess = _prevSuccess!;
        RankedMapGenerator.OnError = _prevError!;
    }

    private static bool Ready()
    {
        if (CelesteRankedModule.IsRankedInstance) { Engine.Commands.Log("test maps aren't available in the ranked instance"); return false; }

        // besides the ranked instance, refuses during any match state other than Idle or the
        // default value, in a lobby, or while any generation is pending or running.
        if (CelesteRankedModule.Match.State is not (MatchState.Idle or default(MatchState)) || CelesteRankedModule.Lobby.InLobby
            || GenerationFlow.Instance.Waiting || Waiting || RankedMapGenerator.IsGenerating)
        {
            Engine.Commands.Log("busy: leave the queue, match or lobby, or wait for the current generation");
            return false;
        }

        return true;
    }

    /// <summary>
    /// "N" format is 32 hex digits without dashes; the first 16 become the seed.
    /// </summary>
    private static string NewSeed() => Guid.NewGuid().ToString("N")[..16];

    /// <summary>
    /// lets a parse failure set its message and return false in one expression.
    /// </summary>
    private static bool Fail(string message, out string error)
    {
        error = message;
        return false;
    }

    // shorthands for the vanilla chapters
    private static readonly Dictionary<string, string> Chapters = new(StringComparer.OrdinalIgnoreCase)
    {
        ["0"] = "0-Intro",
        ["prologue"] = "0-Intro",
        ["1"] = "1-ForsakenCity",
        ["city"] = "1-ForsakenCity",
        ["2"] = "2-OldSite",
        ["site"] = "2-OldSite",
        ["3"] = "3-CelestialResort",
        ["resort"] = "3-CelestialResort",
        ["4"] = "4-GoldenRidge",
        ["ridge"] = "4-GoldenRidge",
        ["5"] = "5-MirrorTemple",
        ["temple"] = "5-MirrorTemple",
        ["6"] = "6-Reflection",
        ["reflection"] = "6-Reflection",
        ["7"] = "7-Summit",
        ["summit"] = "7-Summit",
        ["8"] = "8-Epilogue",
        ["epilogue"] = "8-Epilogue",
        ["9"] = "9-Core",
        ["core"] = "9-Core",
        ["10"] = "LostLevels",
        ["farewell"] = "LostLevels",
        ["lostlevels"] = "LostLevels",
    };

    private static bool TryParseChapter(string text, out string sid, out AreaMode mode, out string error)
    {
        sid = "";
        mode = 0;

        string name = text.Trim();
        char side = 'a';

        // the side is given as name@b for any map, or as a trailing letter (7b, 7-b) for a chapter shorthand
        int at = name.LastIndexOf('@');
        // "7b" and "7-b" become name "7" side b, "Beginner/Abby@b" becomes "Beginner/Abby" side b;
        // the bare trailing letter is cut only when the rest is a shorthand, so a name like
        // "Alpha" stays whole.
        if (at >= 0 && at == name.Length - 2 && "abcABC".Contains(name[^1])) { side = char.ToLowerInvariant(name[^1]); name = name[..at]; }
        else if (name.Length > 1 && "abcABC".Contains(name[^1]) && Chapters.ContainsKey(name[..^1].TrimEnd('-'))) { side = char.ToLowerInvariant(name[^1]); name = name[..^1].TrimEnd('-'); }

        // a shorthand resolves to Celeste/<folder>; otherwise "Celeste/" + name is tried, then
        // name as a full SID.
        AreaData? map = Chapters.TryGetValue(name, out string? chapterFolder)
            ? AreaData.Get("Celeste/" + chapterFolder)
            : AreaData.Get("Celeste/" + name) ?? AreaData.Get(name);

        if (map == null)
        {
            // fallback over the pool: an exact SID or one ending in "/" + name; several matches is
            // an error that lists up to six.
            List<string> matches = PoolSids().Where(s => s.Equals(name, StringComparison.OrdinalIgnoreCase) || s.EndsWith("/" + name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count > 1) return Fail($"'{name}' matches {matches.Count} maps: " + string.Join(", ", matches.Take(6)), out error);
            map = matches.Count == 1 ? AreaData.Get(matches[0]) : null;
        }

        if (map == null) return Fail($"unknown map '{text}', see ranked_maps", out error);

        sid = map.SID;
        // side letter to mode: a to 0, b to 1, c to 2.
        mode = (AreaMode)(side - 'a');

        RankedMapGenerator.LoadConfigs();
        // the config for this area and side is made sure to be loaded, so callers can read its
        // rooms from AllRooms.
        RandoLogic.EnsureLoaded(new AreaKey(map.ID, mode), GenerationVersions.Current.Config);

        error = "";
        return true;
    }

    // the maps the current pool draws from
    private static string[] PoolSids() => RandoPool.SidsFor(GenerationVersions.Current.Pool);

    [Command("ranked_maps", "list maps in the current pool: ranked_maps [filter]")]
    private static void MapsCommand(string filter = "")
    {
        // an empty filter matches every SID, since every string contains "".
        List<string> sids = PoolSids().Where(s => s.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
        Engine.Commands.Log(sids.Count == 0
            ? "no pool maps match '" + filter + "'"
            : string.Join("  ", sids));
    }

    /// <summary>
    /// "7a:d-05#1" splits into chapter "7a", level "d-05" and copy 1; no #copy means copy 0.
    /// </summary>
    private static bool TryParseRoom(string text, out TestRoom room, out string error)
    {
        room = null!;

        string[] parts = text.Split(':', 2);
        if (parts.Length != 2 || parts[1].Length == 0) return Fail($"'{text}' should look like 7a:d-05 or 9a:b-05#1", out error);

        if (!TryParseChapter(parts[0], out string sid, out AreaMode mode, out error)) return false;

        string level = parts[1];
        int copy = 0;
        int hash = level.LastIndexOf('#');
        if (hash >= 0)
        {
            // the copy must be a non-negative integer after the last '#'.
            if (!int.TryParse(level[(hash + 1)..], out copy) || copy < 0) return Fail($"bad copy number in '{text}'", out error);
            level = level[..hash];
        }

        room = new TestRoom(sid, mode, level, copy);

        // the room is only accepted if some config entry matches it.
        return RandoLogic.AllRooms.Any(room.Matches) || Fail($"no config entry for {room}, see ranked_rooms {parts[0]}", out error);
    }

    private static bool TryParseRooms(string text, List<TestRoom> into, out string error)
    {
        error = "";
        // empty pieces are skipped; parsing stops at the first bad room, with rooms parsed before
        // it already added.
        foreach (string part in text.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!TryParseRoom(part, out TestRoom room, out error)) return false;
            into.Add(room);
        }

        return true;
    }

    private static bool TryParseChapters(string text, List<AreaKey> into, out string error)
    {
        error = "";
        foreach (string part in text.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!TryParseChapter(part, out string sid, out AreaMode mode, out error)) return false;
            // TryParseChapter succeeded, so this SID resolves.
            into.Add(new AreaKey(AreaData.Get(sid).ID, mode));
        }

        return true;
    }

    private static bool TryParseChance(string option, string text, out int chance, out string error)
    {
        // on means 50 percent, all 100; a number must be 0 to 100, anything else gives -1 and an
        // error.
        chance = text.ToLowerInvariant() switch
        {
            "off" => 0,
            "on" => 50,
            "all" => 100,
            _ => int.TryParse(text, out int n) && n >= 0 && n <= 100 ? n : -1,
        };
        error = chance < 0 ? $"{option} is off, on, all or percent, not '{text}'" : "";
        return chance >= 0;
    }

    [Command("ranked_mirrors", "list maps rooms that cant be mirrored: ranked_mirrors <map>")]
    private static void MirrorsCommand(string chapter = "")
    {
        // no Ready check here, since listing starts no generation.
        if (!TryParseChapter(chapter, out string sid, out AreaMode mode, out string error))
        {
            Engine.Commands.Log(error);
            return;
        }

        var rooms = RandoLogic.AllRooms.Where(r => r.Area.SID == sid && r.Area.Mode == mode).ToList();
        // Blocker gives null for a room that can mirror, otherwise the reason.
        var blocked = rooms.Select(r => (name: r.Level.Name, why: RoomMirror.Blocker(r))).Where(r => r.why != null).ToList();
        Engine.Commands.Log($"{rooms.Count - blocked.Count}/{rooms.Count} rooms mirror");
        foreach (var (name, why) in blocked) Engine.Commands.Log($"  {name}: {why}");

        // CheckHoles results are reported separately as BUG lines for every room, blocked or not.
        foreach (StaticRoom r in rooms)
            if (RoomMirror.CheckHoles(r) is string hole) Engine.Commands.Log($"  BUG {r.Level.Name}: {hole}");
    }

    private static bool TryParseDashes(string text, out NumDashes dashes, out string error)
    {
        // only the exact strings 0, 1 and 2; anything else becomes -1 and fails.
        dashes = text switch
        {
            "0" => NumDashes.Zero,
            "1" => NumDashes.One,
            "2" => NumDashes.Two,
            _ => (NumDashes)(-1),
        };
        error = (int)dashes < 0 ? $"dashes is 0, 1 or 2, not '{text}'" : "";
        return (int)dashes >= 0;
    }

    private static bool TryParseDifficulty(string text, out Difficulty difficulty, out string error)
        => TryParseEnum(text.StartsWith("d", StringComparison.OrdinalIgnoreCase) ? text : "D" + text, out difficulty, out error);

    private static bool TryParseEnum<T>(string text, out T value, out string error) where T : struct, Enum
    {
        error = "";
        // IsDefined rejects numeric text that parses to no named value, such as length=99.
        if (Enum.TryParse(text, ignoreCase: true, out value) && Enum.IsDefined(value)) return true;
        return Fail($"'{text}' isn't one of " + string.Join(", ", Enum.GetNames<T>()), out error);
    }
}
