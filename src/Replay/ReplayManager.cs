/*
 * Gives the rest of the mod one static entry point for replays: fetching and watching go to a
 * ReplayFetcher and a WatchReplayFlow, and own recordings are uploaded here. An upload follows a
 * fixed order. The recording is stopped and serialized, the bytes are saved in
 * PendingReplayUploads under a key, and an upload URL is requested from the server. When the URL
 * arrives, the bytes are loaded by the same key and PUT. Only on success are they cleared and the
 * server notified, so held bytes can be retried later. Initialize must run before any watch call,
 * since the flow is null until then.
 */
using System;
using System.Collections.Generic;
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.Replay.Recording;

namespace Celeste.Mod.CelesteRanked.Replay;

public static class ReplayManager
{
    /// <summary>
    /// The fetcher exists from type initialization, while the flow that depends on it is only built
    /// in Initialize.
    /// </summary>
    private static readonly ReplayFetcher _replayFetcher = new ReplayFetcher();
    private static WatchReplayFlow _watchReplayFlow;

    public static void Initialize()
    {
        // The flow gets the fetcher and a callback that clears both GenerationFlow flags, the same
        // reset PollWatchReplayEntry does before launching.
        _watchReplayFlow = new WatchReplayFlow(_replayFetcher, () =>
        {
            GenerationFlow.Instance.Ready = false;
            GenerationFlow.Instance.Waiting = false;
        });

        // Each call to Initialize builds a new flow and adds new subscriptions without removing
        // any earlier ones.
        _replayFetcher.OnReplayReady += _watchReplayFlow.OnReplayReady;
        _replayFetcher.OnReplayUnavailable += _watchReplayFlow.OnRplayUnavailable;
    }

    public static void OnLobbyReplayDownloadUrl(S2C_LobbyReplayDownloadUrlPayload p) => _replayFetcher.OnLobbyReplayDownloadUrl(p);
    public static void OnReplayDownloadUrl(S2C_ReplayDownloadUrlPayload p) => _replayFetcher.OnReplayDownloadUrl(p);
    public static void OnReplayFetchError(S2C_ErrorPayload p) => _replayFetcher.OnReplayFetchError(p);
    public static string GetLocalReplayFolder(string matchId, string playerId, string username, string mapCode, long? completedAtMs, bool ownMatch = false) =>
        ReplayFetcher.GetLocalReplayFolder(matchId, playerId, username, mapCode, completedAtMs, ownMatch);
    public static string SanitizeFileName(string s) => ReplayFetcher.SanitizeFileName(s);

    public static bool HasLocalReplay(string matchId, string playerId, string username = null, string mapCode = null, long? completedAtMs = null, bool ownMatch = false) =>
        ReplayFetcher.HasLocalReplay(matchId, playerId, username, mapCode, completedAtMs, ownMatch);

    public static void RequestReplay(string matchId, string playerId, bool persist,
        string username = null, string mapCode = null, long? completedAtMs = null, bool ownMatch = false) =>
        _replayFetcher.RequestReplay(matchId, playerId, persist, username, mapCode, completedAtMs, ownMatch);

    /// <summary>
    /// Subscribers are attached straight to the fetcher's event, so they are notified alongside the
    /// flow's own handler.
    /// </summary>
    public static event Action<string, string, Recording.ReplayFile> OnReplayReady
    {
        add => _replayFetcher.OnReplayReady += value;
        remove => _replayFetcher.OnReplayReady -= value;
    }

    public static event Action<string, string> OnReplayUnavailable
    {
        add => _replayFetcher.OnReplayUnavailable += value;
        remove => _replayFetcher.OnReplayUnavailable -= value;
    }

    public static void WatchReplay(string matchId, string mapCode,
        string primaryId, string primaryUsername,
        List<(string id, string username)> ghosts, long? completedAtMs,
        string targetRoomName = null) =>
        _watchReplayFlow.Watch(matchId, mapCode, primaryId, primaryUsername, ghosts, completedAtMs, targetRoomName);

    public static bool WatchLobbyReplay(string lobbyId, int mapIndex,
        string mapSource, string mapCode, string label,
        string playerId, string username,
        long? completedAtMs,
        out string missingMapName,
        string targetRoomName = null) =>
        _watchReplayFlow.WatchLobby(lobbyId, mapIndex, mapSource, mapCode, label, playerId, username, completedAtMs, out missingMapName, targetRoomName);

    public static bool WatchLocalFile(Recording.ReplayFile file, string sourcePath) =>
        _watchReplayFlow.WatchLocalFile(file, sourcePath);

    public static string PendingWatchFailure { get; set; }
    public static void CancelWatchFlow() => _watchReplayFlow.Cancel();

    /// <summary>
    /// The local player's replay is preferred as primary, then Player1's, then Player2's. Any other
    /// player with a replay becomes a ghost. For example, if the local id is Player2's and both
    /// have replays, the primary is Player2 and the ghosts are [Player1]. If only Player1 has one,
    /// the primary is Player1 and there are no ghosts. An id matching neither player is treated
    /// like Player2. When neither player has a replay, this returns false with an empty primaryId
    /// and an empty ghost list.
    /// </summary>
    public static bool TryPickReplayRoles(S2C_MatchDetailDataPayload d, string myId, out string primaryId, out List<string> ghostIds)
    {
        bool localIsP1 = d.Player1.PlayerId == myId;
        string candidatePrimary =
            (localIsP1 && d.Player1HasReplay) ? d.Player1.PlayerId :
            (!localIsP1 && d.Player2HasReplay) ? d.Player2.PlayerId :
            d.Player1HasReplay ? d.Player1.PlayerId :
            d.Player2HasReplay ? d.Player2.PlayerId :
            (string)null;

        ghostIds = new List<string>();
        if (candidatePrimary == null) { primaryId = ""; return false; }
        primaryId = candidatePrimary;
        if (d.Player1HasReplay && d.Player1.PlayerId != primaryId) ghostIds.Add(d.Player1.PlayerId);
        if (d.Player2HasReplay && d.Player2.PlayerId != primaryId) ghostIds.Add(d.Player2.PlayerId);
        return true;
    }

    /// <summary>
    /// Any id that is not Player1's yields Player2's username, even an id that matches neither
    /// player.
    /// </summary>
    internal static string UsernameFor(S2C_MatchDetailDataPayload d, string playerId)
        => d.Player1.PlayerId == playerId ? d.Player1.Username : d.Player2.Username;

    /// <summary>
    /// Lobby keys share PendingReplayUploads with plain match ids; for example lobby "abc", map 2
    /// gives "lobby:abc:2". RetryPendingUploads parses this form back to tell the two apart.
    /// </summary>
    internal static string LobbyReplayKey(string lobbyId, int mapIndex) => $"lobby:{lobbyId}:{mapIndex}";

    public static void OnLobbyMapOverForReplay(S2C_LobbyMapOverPayload p)
    {
        // Results for other lobbies, or arriving when nothing is being recorded, are ignored.
        if (p.LobbyId != CelesteRankedModule.Lobby.LobbyId) return;
        if (!ReplayRecorder.IsRecording) return;

        string localId = CelesteRankedModule.Match?.PlayerId;
        // The run counts as completed only if the local player's result has a time; with no local
        // id it is never completed.
        bool completed = localId != null && Array.Exists(p.Results, r => r.PlayerId == localId && r.TimeMs.HasValue);
        ReplayFile file = ReplayRecorder.StopRecording(completed);
        if (file == null) return;
        byte[] data = ReplaySerializer.Serialize(file);
        // The bytes are saved before the URL is requested so OnLobbyReplayUploadUrl can load them
        // later by the same key.
        PendingReplayUploads.Save(LobbyReplayKey(p.LobbyId, p.MapIndex), data);
        Logger.Log(LogLevel.Info, "CelesteRanked",
            $"[Lobby Replay] Serialized {data.Length} bytes (.clrp) for map {p.MapIndex}. Requesting upload URL");
        CelesteRankedModule.Client.SendLobbyReplayUploadRequest(p.LobbyId, p.MapIndex, "clrp", data.Length);
    }

    public static void OnLobbyReplayUploadUrl(S2C_LobbyReplayUploadUrlPayload p)
    {
        string key = LobbyReplayKey(p.LobbyId, p.MapIndex);
        // Only the "clrp" format is handled; any other format, or no saved bytes for the key, ends
        // the call silently.
        byte[] data = p.Format == "clrp" ? PendingReplayUploads.Load(key) : null;
        if (data == null) return;
        // These values are copied into locals so the success callback captures them rather than
        // the payload.
        string lobbyId = p.LobbyId, replayId = p.ReplayId;
        int mapIndex = p.MapIndex;
        Logger.Log(LogLevel.Info, "CelesteRanked",
            $"[Lobby Replay] Uploading {data.Length} bytes (.clrp). Replay {replayId}");
        // The upload is not awaited. On failure UploadAsync only logs, so the saved bytes stay and
        // can be retried.
        _ = ReplayHttpClient.UploadAsync(p.UploadUrl, data, () =>
        {
            // Bytes are cleared only after a successful PUT, and before the server is told the
            // upload finished.
            PendingReplayUploads.Clear(key);
            CelesteRankedModule.Client.SendLobbyReplayUploaded(lobbyId, mapIndex, replayId);
        });
    }

    public static void OnReplayUploadUrl(S2C_ReplayUploadUrlPayload p)
    {
        // Match uploads are keyed by the bare match id, unlike lobby uploads.
        byte[] data = p.Format == "clrp" ? PendingReplayUploads.Load(p.MatchId) : null;
        if (data == null) return;
        string matchId = p.MatchId, replayId = p.ReplayId;
        Logger.Log(LogLevel.Info, "CelesteRanked",
            $"[Replay] Uploading {data.Length} bytes (.clrp). Replay {replayId}");
        _ = ReplayHttpClient.UploadAsync(p.UploadUrl, data, () =>
        {
            Logger.Log(LogLevel.Info, "CelesteRanked", "[Replay] .clrp upload complete. Notifying server");
            PendingReplayUploads.Clear(matchId);
            CelesteRankedModule.Client.SendReplayUploaded(matchId, replayId);
        });
    }

    /// <summary>
    /// For a lobby map left before it finished: the recording is stopped as not completed and
    /// enters the same save-then-request path.
    /// </summary>
    public static void HoldLobbyReplayOnExit(string lobbyId, int mapIndex)
    {
        if (lobbyId == null || !ReplayRecorder.IsRecording) return;
        Recording.ReplayFile file = ReplayRecorder.StopRecording(completed: false);
        if (file == null) return;
        byte[] data = ReplaySerializer.Serialize(file);
        PendingReplayUploads.Save(LobbyReplayKey(lobbyId, mapIndex), data);
        Logger.Log(LogLevel.Info, "CelesteRanked",
            $"[Lobby Replay] Held {data.Length}b  for unfinished map {mapIndex}");
        CelesteRankedModule.Client.SendLobbyReplayUploadRequest(lobbyId, mapIndex, "clrp", data.Length);
    }

    /// <summary>
    /// Only upload URLs are requested here; the actual PUT happens when the URL arrives in one of
    /// the upload URL handlers.
    /// </summary>
    public static void RetryPendingUploads()
    {
        foreach (string id in PendingReplayUploads.PendingMatchIds())
        {
            byte[] data = PendingReplayUploads.Load(id);
            if (data == null) continue;
            Logger.Log(LogLevel.Info, "CelesteRanked", $"[Replay] Retrying held upload for {id}");
            // Keys that parse as lobby keys go to the lobby request; every other key is treated as
            // a match id.
            if (ReplayFetcher.TryParseLobbyReplayId(id, out string lobbyId, out int mapIndex))
                CelesteRankedModule.Client.SendLobbyReplayUploadRequest(lobbyId, mapIndex, "clrp", data.Length);
            else
                CelesteRankedModule.Client.SendReplayUploadRequest(id, "clrp", data.Length);
        }
    }

    public static void FinishMatchRecording(string matchId, bool forfeit)
    {
        // A forfeit stops the recording as not completed. When matchId is null, the recording is
        // still stopped but nothing is cached or saved.
        ReplayFile file = ReplayRecorder.StopRecording(completed: !forfeit);
        if (file == null || matchId == null) return;
        // The in-memory file is handed to the fetcher's cache before serialization and upload.
        _replayFetcher.CacheOwnReplay(matchId, file);
        byte[] data = ReplaySerializer.Serialize(file);
        PendingReplayUploads.Save(matchId, data);
        Logger.Log(LogLevel.Info, "CelesteRanked",
            $"[Replay] Serialized {data.Length} bytes (.clrp). Requesting upload URL");
        CelesteRankedModule.Client.SendReplayUploadRequest(matchId, "clrp", data.Length);
    }

    public static void CancelPendingWatchLookup() => _watchReplayFlow.CancelPendingLookup();
    public static bool IsWatchWaiting => _watchReplayFlow.IsWaiting;

    public static void Tick()
    {
        // The fetcher is advanced first, then a waiting watch is checked for launch.
        _replayFetcher.Tick();
        PollWatchReplayEntry();
    }

    private static void PollWatchReplayEntry()
    {
        GenerationFlow gen = GenerationFlow.Instance;
        // Launch needs all of these: the flow is waiting, generation reports ready, no Level is
        // the current scene, and the primary file is loaded. Otherwise it waits for a later tick.
        if (!_watchReplayFlow.IsWaiting || !gen.Ready) return;
        if (Monocle.Engine.Scene is global::Celeste.Level) return;
        if (!_watchReplayFlow.HasPrimaryFile) return;
        // The flags are cleared before Launch so later ticks do not start playback again.
        gen.Ready = false;
        gen.Waiting = false;
        Logger.Log(LogLevel.Info, "CelesteRanked", "[Replay] Map ready. Starting playback");
        _watchReplayFlow.Launch();
    }
}
