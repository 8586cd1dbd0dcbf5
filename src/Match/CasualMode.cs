/*
 * Runs a solo practice race on a newly generated map, with no server match or lobby. Start swaps
 * in its own generator callbacks and moves Stage to Generating. Tick must then be called each
 * frame so the generator can report back: OnGenerated resets the counters and enters the map as
 * Active, or OnGenerationFailed stores an error. While Active, gameplay hooks feed in room
 * transitions, deaths and the finish. Finish, Quit and End all lead to End, which raises a flag
 * that the menu consumes once through TakeReturnToMenu.
 */
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.CelesteRanked.Match;

// Casual run (Play hub) on a freshly generated map.
public static class CasualMode
{
    /// <summary>
    /// Set by End and read-and-cleared by TakeReturnToMenu, so a single run end triggers a single
    /// return to the menu.
    /// </summary>
    private static bool _returnToMenu;
    public static RunStage Stage { get; private set; } = RunStage.None;
    public static bool InRun => Stage != RunStage.None;
    public static bool Racing => Stage == RunStage.Active;

    public static string? GenerationError { get; private set; }

    public static void ClearGenerationError() => GenerationError = null;

    /// <summary>
    /// Set at the finish from the frozen clock and the death count. End leaves it intact so it can
    /// still be shown after leaving, and only the next Start clears it.
    /// </summary>
    public static (long Ms, int Deaths)? LastFinish { get; private set; }

    public static int RoomsCompleted { get; private set; }
    public static int TotalRooms { get; private set; }
    public static int Deaths { get; private set; }
    public static IReadOnlyList<ChatMessage> RecentChatMessages => _chatHistory;

    public static string? Seed { get; private set; }


    // Generation settings for the next run.
    public static string Tier = "Bronze";
    public static string SubTier = "2";
    public static string Dashes = NumDashes.One.ToString();
    public static string Berries = "None";
    public static readonly List<string> ExcludedMaps = [];

    // rooms we count at most once; room skipping re-enters a room
    private static readonly HashSet<string> _visitedRooms = [];

    /// <summary>
    /// Holds whatever generator callbacks were installed before Start. RestoreCallbacks puts them
    /// back when generation succeeds, fails or is cancelled.
    /// </summary>
    private static Action<AreaKey>? _prevSuccess;
    private static Action<Exception>? _prevError;

    private const int MaxChatHistory = 100;
    private static readonly List<ChatMessage> _chatHistory = [];


    public static bool Start()
    {
        // Refuses to start during a run, while any generation is running, or while the generation
        // flow is waiting, so two generations never share the generator callbacks.
        if (InRun || RankedMapGenerator.IsGenerating || GenerationFlow.Instance.Waiting)
        {
            return false;
        }

        // An "N"-formatted Guid is 32 hex digits with no dashes, and the first 16 of them become
        // the seed.
        string seed = Guid.NewGuid().ToString("N")[..16];
        Seed = seed;

        // A Dashes string that doesn't parse as NumDashes falls back to One.
        NumDashes dashes = Enum.TryParse(Dashes, out NumDashes d) ? d : NumDashes.One;

        _prevSuccess = RankedMapGenerator.OnSuccess;
        _prevError = RankedMapGenerator.OnError;
        RankedMapGenerator.OnSuccess = OnGenerated;
        RankedMapGenerator.OnError = OnGenerationFailed;

        Stage = RunStage.Generating;
        GenerationError = null;
        LastFinish = null;
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Casual] Generating {Tier}/{SubTier} {Dashes} dash, seed {seed}");

        RankedMapGenerator.StartGeneration(
            seed,
            TierMappings.Resolve(Tier, SubTier),
            GenerationVersions.Current,
            dashes,
            Berries,
            excludedMaps: ExcludedMaps.Count > 0 ? ExcludedMaps.ToArray() : null);
        return true;
    }

    public static void Tick()
    {
        if (Stage == RunStage.Generating)
        {
            // Generation results are only delivered through Check, so without this polling the run
            // would stay in Generating.
            RankedMapGenerator.Check();
        }
    }

    public static void CancelGeneration()
    {
        if (Stage != RunStage.Generating)
        {
            return;
        }

        RankedMapGenerator.Abort();
        RestoreCallbacks();
        Stage = RunStage.None;
    }

    private static void OnGenerated(AreaKey key)
    {
        // Callbacks are restored first so they are back even when the result is ignored. A stage
        // other than Generating means the run was ended in the meantime.
        RestoreCallbacks();
        if (Stage != RunStage.Generating)
        {
            return;
        }

        Stage = RunStage.Active;
        RoomsCompleted = 0;
        Deaths = 0;
        // The room count comes from the map data of the key's mode, and any missing link yields 0.
        // RecordRoomTransition later overwrites it with the level's own count.
        TotalRooms = AreaData.Get(key)?.Mode[(int)key.Mode]?.MapData?.Levels?.Count ?? 0;
        _visitedRooms.Clear();
        _chatHistory.Clear();
        RoomSkip.Reset();
        RaceClock.Reset();
        GameplayHooks.SetCurrentRoom("");
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Casual] Map ready ({TotalRooms} rooms), entering");
        RankedMapGenerator.EnterGeneratedArea(key);
    }

    private static void OnGenerationFailed(Exception ex)
    {
        RestoreCallbacks();
        Stage = RunStage.None;
        GenerationError = $"Couldn't build a map: {ex.Message}";
        Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Casual] Generation failed: {ex.Message}");
    }

    private static void RestoreCallbacks()
    {
        RankedMapGenerator.OnSuccess = _prevSuccess;
        RankedMapGenerator.OnError = _prevError;
        _prevSuccess = null;
        _prevError = null;
    }


    public static void RecordRoomTransition(string roomName, int totalRooms)
    {
        if (!Racing)
        {
            return;
        }

        TotalRooms = totalRooms;
        // HashSet.Add returns false for a room already seen. Entering a-01, a-02, then a-01 again
        // gives RoomsCompleted 2, so a room re-entered by room skipping isn't counted twice.
        if (_visitedRooms.Add(roomName))
        {
            RoomsCompleted++;
        }
    }

    public static void RecordDeath()
    {
        if (Racing)
        {
            Deaths++;
        }
    }

    public static void Finish(Level level)
    {
        if (!Racing)
        {
            return;
        }

        // The clock is frozen and read here, before End resets it.
        LastFinish = (RaceClock.Freeze(), Deaths);

        HeartCollectAbrort.Abort(level, false);

        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Casual] Finished in {LastFinish.Value.Ms}ms, {Deaths} deaths");
        LeaveToMenu();
    }

    public static void Quit()
    {
        if (!InRun)
        {
            return;
        }

        Logger.Log(LogLevel.Info, "CelesteRanked", "[Casual] Run quit");
        LeaveToMenu();
    }

    public static void End()
    {
        if (!InRun)
        {
            return;
        }

        // Aborts only if the run is still generating; for an active run it does nothing. Stage is
        // then forced to None either way.
        CancelGeneration();
        Stage = RunStage.None;
        RoomSkip.EndRace();
        RaceClock.Reset();
        _returnToMenu = true;
    }

    private static void LeaveToMenu()
    {
        End();
        Navigation.OverworldNavigation.ReturnToRankedOverworld();
    }

    public static bool TakeReturnToMenu()
    {
        bool r = _returnToMenu;
        _returnToMenu = false;
        return r;
    }

    public static void AddSystemMessage(string text) =>
        AddMessage(new ChatMessage("", "", text, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), IsSystem: true));

    public static void AddOwnMessage(string username, string text) =>
        AddMessage(new ChatMessage(CelesteRankedModule.Match?.PlayerId ?? "", username, text,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), IsSystem: false));

    private static void AddMessage(ChatMessage message)
    {
        _chatHistory.Add(message);
        // Keeps the newest 100 messages: adding the 101st drops the oldest.
        if (_chatHistory.Count > MaxChatHistory)
        {
            _chatHistory.RemoveAt(0);
        }
    }

    public enum RunStage
    {
        None,
        Generating,
        Active,
    }
}
