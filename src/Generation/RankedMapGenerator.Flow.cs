/*
 * Drives map generation for both matchmaking and lobbies through one shared GenerationFlow
 * instance: it resolves seed, preset, version ordinals and an optional blueprint, hands them to
 * RankedMapGenerator.StartGeneration, and reacts when a build succeeds. A match build ends with
 * Ready and PendingArea set, while a lobby build parks its area in LobbyPendingArea and queues an
 * entry that sends map_ready once and is later entered by EnterLobbyRace. Custom lobby maps skip
 * generation and are queued directly. After each success the layout's blueprint is uploaded under
 * the match id or the lobby id and map index recorded at request time. A match preset with
 * excluded maps is kept so one retry without the exclusions is possible.
 */
using System;
using System.Linq;
using System.Text.Json;
using Celeste.Mod.CelesteRanked.Navigation;
using Celeste.Mod.CelesteRanked.Net;

namespace Celeste.Mod.CelesteRanked.Generation;

// State and transitions that decide when to build, which parameters to build
// with, and what to do afterwards with the finished layout.
public sealed class GenerationFlow
{
    /// <summary>
    /// One shared instance, so the match path and the lobby path read and write the same Waiting
    /// flag.
    /// </summary>
    public static GenerationFlow Instance { get; } = new();

    /// <summary>
    /// Set after each StartGeneration call and cleared on success or by either cancel method.
    /// </summary>
    public bool Waiting { get; set; }
    /// <summary>
    /// Stays true only after a match build; a lobby success clears it again.
    /// </summary>
    public bool Ready { get; set; }
    public AreaKey PendingArea { get; set; }

    // True while a build started as a lobby game; the generated map is entered
    // for the race instead of waiting out the matchmaking delay.
    public bool LobbyGenerating { get; set; }
    public AreaKey LobbyPendingArea { get; set; }

    // The area chosen for the lobby map, waiting until the race starts.
    private AreaKey _lobbyReadyKey;

    /// <summary>
    /// Captured when a match build is requested and consumed by UploadBlueprint; null means no
    /// match upload.
    /// </summary>
    private string _blueprintMatchId;
    /// <summary>
    /// Set only for a lobby build with no blueprint supplied, so a build from a given blueprint is
    /// never uploaded back.
    /// </summary>
    private (string LobbyId, int MapIndex)? _blueprintLobbyMap;
    /// <summary>
    /// Armed only when the match preset has a non-empty ExcludedMaps list.
    /// </summary>
    private (string Seed, MatchPreset Preset)? _poolRetry;

    public bool LobbyEnterPending { get; set; }
    public bool LobbyMapReadySent { get; private set; }

    /// <summary>
    /// Resets only match-path state; lobby fields are left as they are.
    /// </summary>
    public void CancelPendingGeneration()
    {
        RankedMapGenerator.Abort();
        Waiting = false;
        Ready = false;
        PendingArea = default;
        _blueprintMatchId = null;
        _poolRetry = null;
    }

    // Generation that couldn't fill the map with the given exclusions
    // retries once on the vanilla pool.
    public bool TryRetryWithoutExclusions()
    {
        // A null _poolRetry means nothing is armed, so the caller gets false.
        if (_poolRetry is not var (seed, preset)) return false;

        // Cleared before the rebuild, and the rebuild does not re-arm it, so a second failure
        // returns false.
        _poolRetry = null;
        Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Gen] Map pool too small for seed {seed}, retrying vanilla only");
        // A PoolVersion of 3 that RandoPool does not report as vanilla becomes 1003; a vanilla
        // version passes unchanged.
        var poolVersion = RandoPool.IsVanilla(preset.PoolVersion) ? preset.PoolVersion : preset.PoolVersion + 1000;
        // _blueprintMatchId is left set, so the retried layout is still uploaded for the match.
        StartGeneration(seed, preset with { ExcludedMaps = null, PoolVersion = poolVersion }, null);
        return true;
    }

    /// <summary>
    /// Does not reset LobbyMapReadySent or the queued key; QueueLobbyEntry resets those next time.
    /// </summary>
    public void CancelPendingLobbyGeneration()
    {
        RankedMapGenerator.Abort();
        Waiting = false;
        LobbyGenerating = false;
        LobbyPendingArea = default;
        LobbyEnterPending = false;
        _blueprintLobbyMap = null;
    }

    public void OnGenerateRequested(string seed)
    {
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[FSM] Generation requested for seed: {seed}");

        // The ack carries the map code, or an empty string when there is none.
        if (CelesteRankedModule.Match.MatchId != null)
            CelesteRankedModule.Client.SendMatchAck(CelesteRankedModule.Match.MatchId, CelesteRankedModule.Match.MapCode ?? "");

        _blueprintMatchId = CelesteRankedModule.Match.MatchId;
        var preset = CelesteRankedModule.Match.MatchPreset;
        _poolRetry = preset?.ExcludedMaps is { Length: > 0 } ? (seed, preset) : null;
        // A null preset makes StartGeneration read Match.MatchPreset again.
        StartGeneration(seed, null);
    }

    public void OnGenerationSuccess(AreaKey key)
    {
        _poolRetry = null;
        PendingArea = key;
        Waiting = false;
        Ready = true;

        // Let the server rebuild a map it couldn't hold, from the exact same
        // layout, under the seed it belongs with.
        UploadBlueprint(key);

        if (LobbyGenerating)
        {
            LobbyGenerating = false;

            // Hold the state until the START_RACE count reaches zero.
            Ready = false;
            LobbyPendingArea = key;

            // The lobby success ends here; EnterLobbyRace later enters LobbyPendingArea.
            QueueLobbyEntry(key);
            return;
        }

        // A match build ends with Ready true and PendingArea set; entering happens elsewhere.
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[FSM] Map generation done (area {key}). Waiting for 10s match-found delay");
    }

    public void OnLobbyGenerationRequested(S2C_LobbyGeneratingPayload p)
    {
        var lobby = CelesteRankedModule.Lobby;

        // Custom maps are never generated; the installed area is queued directly and
        // LobbyGenerating stays false.
        if (lobby.MapSource == "custom")
        {
            if (lobby.CurrentMapSid == null)
            {
                Logger.Log(LogLevel.Error, "CelesteRanked", "[Lobby] Generating fired for custom map with no sid selected");
                return;
            }

            // 'B' gives the B-side, 'C' the C-side, and any other character the A-side.
            var mode = lobby.CurrentMapSide switch { 'B' => AreaMode.BSide, 'C' => AreaMode.CSide, _ => AreaMode.Normal };

            var area = AreaData.Get(lobby.CurrentMapSid);
            if (area == null)
            {
                Logger.Log(LogLevel.Error, "CelesteRanked", $"[Lobby] Custom map '{lobby.CurrentMapSid}' not installed");
                return;
            }

            QueueLobbyEntry(area.ToKey(mode));
            return;
        }

        if (p.Seed == null || p.Tier == null || p.SubTier == null)
        {
            Logger.Log(LogLevel.Error, "CelesteRanked", "[Lobby] Generating fired for ranked_maps with no seed/tier/subTier resolved");
            return;
        }

        // Match flow reads every generation input from MatchPreset, so build
        // one from the broadcast and let the same resolution path handle it.
        var preset = new MatchPreset(p.Tier, p.SubTier, p.Dashes ?? "One", p.Strawberries ?? "Low",
            p.Length ?? "", p.Difficulty ?? "", p.PoolVersion, p.ConfigVersion, p.CodeVersion, p.ExcludedMaps);

        // Null when the payload has no blueprint or it can't be read.
        var blueprint = DecodeBlueprint(p.Blueprint);

        // Refused only without a blueprint: code version 2 against this build's 1 would rebuild a
        // different map, while a version of 0 passes and StartGeneration then uses Current.
        if (blueprint == null && p.CodeVersion > 0 && !GenerationVersions.SupportsCode(p.CodeVersion))
        {
            Logger.Log(LogLevel.Error, "CelesteRanked",
                $"[Lobby] Map code needs generation code v{p.CodeVersion}, this build has v{GenerationVersions.Current.Code}. Refusing to build a different map");
            Net.ServerEventHandlers.AddSystemChatMessage("This map code was made with a different map generator and can't be rebuilt ");
            return;
        }

        // Sends the next OnGenerationSuccess down the lobby branch.
        LobbyGenerating = true;

        // A map built from the seed alone has its blueprint uploaded under
        // the lobby id and map index.
        _blueprintLobbyMap = blueprint == null && CelesteRankedModule.Lobby.LobbyId is { } lobbyId
            ? (lobbyId, p.MapIndex) : null;

        StartGeneration(p.Seed, preset, blueprint);
    }

    private void UploadBlueprint(AreaKey key)
    {
        // Both targets are read and then cleared, so each build uploads at most once.
        var matchId = _blueprintMatchId;
        var lobby = _blueprintLobbyMap;
        _blueprintMatchId = null;
        _blueprintLobbyMap = null;

        if (matchId == null && lobby == null) return;

        var blueprint = RandoLogic.BlueprintOf(AreaData.Get(key));
        if (blueprint == null) return;

        var base64 = Convert.ToBase64String(blueprint.ToBytes());

        // A lobby target wins over a match id if both are set.
        if (lobby is var (lobbyId, mapIndex))
            CelesteRankedModule.Client.SendMapBlueprint(null, base64, lobbyId, mapIndex);
        else
            CelesteRankedModule.Client.SendMapBlueprint(matchId, base64);
    }

    // Blueprints arrive base64-encoded; an unreadable one falls back to
    // building from the seed.
    internal static MapBlueprint DecodeBlueprint(string base64)
    {
        // Null or empty input returns null without logging a warning.
        if (string.IsNullOrEmpty(base64)) return null;

        // Catches both bad base64 and blueprint bytes that FromBytes rejects.
        try
        {
            return MapBlueprint.FromBytes(Convert.FromBase64String(base64));
        }
        catch (Exception ex)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Gen] Unreadable blueprint from the server, using the seed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Resetting LobbyMapReadySent lets the next SendLobbyMapReadyOnce send for this key.
    /// </summary>
    private void QueueLobbyEntry(AreaKey key)
    {
        _lobbyReadyKey = key;
        LobbyMapReadySent = false;
        LobbyEnterPending = true;
    }

    // Sends map_ready at most once per queued lobby entry.
    public void SendLobbyMapReadyOnce()
    {
        if (LobbyMapReadySent) return;
        // Marked before sending, so a missing lobby id still counts as sent.
        LobbyMapReadySent = true;

        SendLobbyMapReady(_lobbyReadyKey);
    }

    private void SendLobbyMapReady(AreaKey key)
    {
        var lobby = CelesteRankedModule.Lobby;
        if (lobby.LobbyId == null) return;

        // Room names of the area's chosen side; any missing link yields an empty list and a room
        // total of 0.
        var rooms = AreaData.Get(key)?.Mode[(int)key.Mode]?.MapData?.Levels?
            .Select(l => l.Name)
            .ToArray() ?? Array.Empty<string>();

        // The room total is stored before map_ready goes out.
        lobby.SetPendingTotalRooms(rooms.Length);
        CelesteRankedModule.Client.SendLobbyMapReady(lobby.LobbyId, rooms);

        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Lobby] map_ready sent ({rooms.Length} rooms) for {key}");
    }

    public void EnterLobbyRace()
    {
        var lobby = CelesteRankedModule.Lobby;

        // The custom map is looked up again here because it may have been removed since it was
        // queued.
        if (lobby.MapSource == "custom" && lobby.CurrentMapSid != null)
        {
            var area = AreaData.Get(lobby.CurrentMapSid);
            if (area == null)
            {
                Logger.Log(LogLevel.Error, "CelesteRanked", $"[Lobby] Custom map '{lobby.CurrentMapSid}' not installed at entry time");
                return;
            }

            var mode = lobby.CurrentMapSide switch { 'B' => AreaMode.BSide, 'C' => AreaMode.CSide, _ => AreaMode.Normal };

            // Drop any saved session so the custom map starts fresh.
            OverworldNavigation.EnsureDebugSave();
            SaveData.Instance.CurrentSession = null;

            Logger.Log(LogLevel.Info, "CelesteRanked", $"[Lobby] Entering custom map {lobby.CurrentMapSid} {lobby.CurrentMapSide}");

            // Collab A-sides are entered from their start through CollabUtils2 when it can.
            if (mode == AreaMode.Normal && Interop.CollabUtils2Import.IsCollabMap(lobby.CurrentMapSid)
                && Interop.CollabUtils2Import.TryEnterFromStart(lobby.CurrentMapSid))
            {
                lobby.EnterCountdownHold();
                return;
            }

            LevelEnter.Go(new Session(area.ToKey(mode)), false);
            lobby.EnterCountdownHold();
            return;
        }

        // The generated path does not check whether LobbyPendingArea was ever set.
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Lobby] Entering generated area {LobbyPendingArea}");
        RankedMapGenerator.EnterGeneratedArea(LobbyPendingArea);
        lobby.EnterCountdownHold();
    }

    /// <summary>
    /// Builds from explicit inputs, skipping preset resolution and never arming a retry or a
    /// blueprint upload.
    /// </summary>
    public void StartGeneration(GenerationInputs inputs)
    {
        Ready = false;
        CelesteRankedModule.GeneratingTier = inputs.Tier;

        RankedMapGenerator.StartGeneration(inputs.Seed, new TierGenerationParams(inputs.Length, inputs.Difficulty),
            inputs.Versions, inputs.Dashes, inputs.Strawberries.ToString(), null, null, null,
            inputs.Blueprint, inputs.ExcludedMaps);
        Waiting = true;

        Logger.Log(LogLevel.Verbose, "CelesteRanked",
            $"[Gen] Offline regen started for seed: {inputs.Seed} v{inputs.Versions.Pool}/{inputs.Versions.Config}/{inputs.Versions.Code}");
    }

    public void StartGeneration(string seed, MatchPreset preset = null, MapBlueprint blueprint = null)
    {
        // With no preset given, the current match's preset is used, which may also be null.
        preset ??= CelesteRankedModule.Match.MatchPreset;

        // With no preset, tier Berry and sub-tier 1 are used.
        var tier = preset?.Tier ?? "Berry";
        var subTier = preset?.SubTier ?? "1";
        CelesteRankedModule.GeneratingTier = tier;

        // Anything but Zero or Two, including null, gives one dash.
        var dashes = preset?.Dashes switch { "Zero" => NumDashes.Zero, "Two" => NumDashes.Two, _ => NumDashes.One };

        // A preset carrying all three ordinals is rebuilt with them, otherwise this build's are used.
        var versions = preset != null && preset.PoolVersion > 0 && preset.ConfigVersion > 0 && preset.CodeVersion > 0
            ? new GenerationVersions(preset.PoolVersion, preset.ConfigVersion, preset.CodeVersion)
            : GenerationVersions.Current;

        // A preset is resolved as a whole, otherwise only from tier and sub-tier.
        var tierParams = preset != null ? TierMappings.Resolve(preset) : TierMappings.Resolve(tier, subTier);

        Ready = false;
        RankedMapGenerator.StartGeneration(seed, tierParams, versions, dashes, preset?.Strawberries ?? "Low",
            null, null, null, blueprint, preset?.ExcludedMaps);
        Waiting = true;

        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Gen] Async generation started for seed: {seed}, tier: {tier}/{subTier}, dashes: {dashes}");
    }
}
