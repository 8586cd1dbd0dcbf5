namespace Celeste.Mod.CelesteRanked.Replay;

using System;
using System.Collections.Generic;
using System.IO;
using global::Celeste.Mod.CelesteRanked.Net;
using global::Celeste.Mod.CelesteRanked.Replay.Recording;

/// <summary>
/// On-demand replay loader. The historical solo-knockout design streamed the whole match replay
/// over WebSocket, which doesn't fit lobby mode (30 people in one room) and bloated the saved
/// <c>.clrp</c>. Now we request a presigned URL from the server only for the players we actually
/// need, download the byte-stream in parallel with the rest of the run, and surface a callback
/// when each one lands.
/// </summary>
public sealed class ReplayFetcher {
    /// <summary>
    /// Keyed by (matchId, playerId), so a second request for the same pair replaces the first entry
    /// and only one download is tracked per pair.
    /// </summary>
    private readonly Dictionary<(string MatchId, string PlayerId), PendingReplayFetch> _pendingReplayFetches = new();
    private readonly List<ReplayRetryTimer> _replayRetryTimers = new();
    // -- Own match cache
    private (string MatchId, ReplayFile File)? _ownReplayCache;

    // -- Replay-not-ready retry tuning
    private const int ReplayFetchMaxRetries = 6;
    /// <summary>
    /// In seconds, counted down by Engine.DeltaTime in Tick. With 6 retries a replay gets 7
    /// requests in total, about 9 seconds of waiting between them before giving up.
    /// </summary>
    private const float ReplayFetchRetryInterval = 1.5f;

    public const string MyReplaysFolder = "My Replays";
    public const string OtherReplaysFolder = "Other Replays";

    /// <summary>
    /// Fired (on the main thread) when a downloaded + parsed ReplayFile is ready for the
    /// requested matchId+playerId tuple. Args: matchId, playerId, file.
    /// </summary>
    public event Action<string, string, ReplayFile>? OnReplayReady;
    /// <summary>
    /// Fired when the server tells us a match's replay never became available (engine error with
    /// code MATCH_NOT_FOUND, after our local retry budget exhausts). Args: matchId, playerId.
    /// </summary>
    public event Action<string, string>? OnReplayUnavailable;

    /// <summary>
    /// Holds a single match. A new call replaces the previous one, and the cache is only used when
    /// the player id equals the current match's PlayerId.
    /// </summary>
    public void CacheOwnReplay(string matchId, ReplayFile file) {
        _ownReplayCache = (matchId, file);
    }

    /// <summary>
    /// Resolution order is the own-match cache, then a saved file, then the server. Only the
    /// network path adds a pending entry and can raise OnReplayUnavailable.
    /// </summary>
    public void RequestReplay(
        string matchId,
        string playerId,
        bool persist,
        string? username = null,
        string? mapCode = null,
        long? completedAtMs = null,
        bool ownMatch = false
    ) {
        // -- Cached own replay path (this run)
        if (_ownReplayCache is { } cached && cached.MatchId == matchId && playerId == CelesteRankedModule.Match.PlayerId) {
            // Only the cache path may need to write to disk. A file found by the local lookup is
            // already saved, so it is not written again.
            if (persist) {
                PersistReplay(cached.File, matchId, playerId, username, mapCode, completedAtMs, ownMatch);
            }
            OnReplayReady?.Invoke(matchId, playerId, cached.File);
            return;
        }

        // -- Local file already saved? skip network
        string localPath = Path.Combine(
            GetLocalReplayFolder(matchId, playerId, username, mapCode, completedAtMs, ownMatch),
            SanitizeFileName(string.IsNullOrEmpty(username) ? playerId : username) + ".clrp");
        // This path must be built exactly as PersistReplay builds it. Without completedAtMs the
        // folder uses the current second, so only a file saved under that same timestamp is found.
        if (File.Exists(localPath)) {
            try {
                ReplayFile f = ReplaySerializer.Deserialize(File.ReadAllBytes(localPath));
                OnReplayReady?.Invoke(matchId, playerId, f);
                return;
            } catch (Exception e) {
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Replay] Failed to read local replay, re-fetching: {e.Message}");
            }
        }

        // Overwriting resets RetriesLeft and the persist options if the pair was already pending.
        _pendingReplayFetches[(matchId, playerId)] = new PendingReplayFetch(
            Persist: persist,
            Username: username,
            MapCode: mapCode,
            CompletedAtMs: completedAtMs,
            OwnMatch: ownMatch,
            RetriesLeft: ReplayFetchMaxRetries);

        // Lobby-mode matches: detect by id prefix and route via the dedicated lobby-replay endpoints.
        if (TryParseLobbyReplayId(matchId, out string lobbyIdParsed, out int mapIndexParsed)) {
            CelesteRankedModule.Client.SendLobbyReplayDownloadRequest(lobbyIdParsed, mapIndexParsed, playerId);
        } else {
            CelesteRankedModule.Client.SendReplayDownloadRequest(matchId, playerId);
        }
    }

    /// <summary>
    /// Accepts exactly "lobby:&lt;id&gt;:&lt;index&gt;". For example, "lobby:abc:2" gives "abc" and
    /// 2. A lobby id containing ':' yields more than three parts and is rejected. On failure the
    /// outputs stay "" and -1.
    /// </summary>
    public static bool TryParseLobbyReplayId(string matchId, out string lobbyId, out int mapIndex) {
        lobbyId = "";
        mapIndex = -1;
        if (!matchId.StartsWith("lobby:", StringComparison.Ordinal)) return false;
        string[] parts = matchId.Split(':');
        if (parts.Length != 3) return false;
        if (!int.TryParse(parts[2], out mapIndex)) return false;
        lobbyId = parts[1];
        return true;
    }

    /// <summary>
    /// The entry is removed before downloading. A failed download or parse raises neither event and
    /// is not retried, so a new RequestReplay is needed.
    /// </summary>
    public void OnReplayDownloadUrl(S2C_ReplayDownloadUrlPayload p) {
        (string MatchId, string PlayerId) key = (p.MatchId, p.PlayerId);
        if (!_pendingReplayFetches.TryGetValue(key, out PendingReplayFetch pending)) {
            return; // Replay no longer needed.
        }
        _pendingReplayFetches.Remove(key);

        // The callback runs off the main thread, so only deserialization happens here.
        ReplayHttpClient.DownloadAsync(p.DownloadUrl, bytes => {
            ReplayFile? file;
            try {
                file = ReplaySerializer.Deserialize(bytes);
            } catch (Exception e) {
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Replay] Failed to parse downloaded replay: {e.Message}");
                return;
            }
            // Hop back to the main thread before firing the event — subscribers poke UI state and
            // would race the network call's continuation context otherwise.
            MainThreadHelper.Schedule(
                () => {
                    // Persisting runs before the event so subscribers can find the file on disk.
                    // PersistReplay logs its own failures. This catch keeps a subscriber's
                    // exception inside the scheduled action.
                    try {
                        if (pending.Persist) {
                            PersistReplay(file, p.MatchId, p.PlayerId, pending.Username, pending.MapCode, pending.CompletedAtMs, pending.OwnMatch);
                        }
                        OnReplayReady?.Invoke(p.MatchId, p.PlayerId, file);
                    } catch (Exception ex) {
                        Logger.Log(LogLevel.Error, "CelesteRanked", $"[Replay] Handling download replay fialed: {ex}");
                    }
                },
                false
            ).AsTask();
        });
    }

    /// <summary>
    /// The rebuilt id must match the form TryParseLobbyReplayId accepts, or the pending lookup
    /// misses and the URL is ignored.
    /// </summary>
    public void OnLobbyReplayDownloadUrl(S2C_LobbyReplayDownloadUrlPayload p) {
        // Lobby downloads piggyback on the same PendingReplayFetches map as solo; the compound
        // match id ("lobby:<id>:<mapIndex>") already disambiguates concurrent maps in our queue,
        // and a per-player retry counter works for the same reason.
        string matchId = $"lobby:{p.LobbyId}:{p.MapIndex}";
        (string matchId, string playerId) key = (matchId, p.PlayerId);
        if (!_pendingReplayFetches.TryGetValue(key, out PendingReplayFetch pending)) {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Replay] Lobby download URL for {matchId} player {p.PlayerId} had no pending fetch. just ignoring");
            return;
        }
        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Replay] Downloading lobby replay {matchId} player {p.PlayerId} (persist={pending.Persist})");
        _pendingReplayFetches.Remove(key);
        ReplayHttpClient.DownloadAsync(p.DownloadUrl, bytes => {
            ReplayFile? file;
            try {
                file = ReplaySerializer.Deserialize(bytes);
            } catch (Exception e) {
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Replay] Failed to parse downloaded lobby replay: {e.Message}");
                return;
            }
            MainThreadHelper.Schedule(
                () => {
                    try {
                        if (pending.Persist) {
                            PersistReplay(file, matchId, p.PlayerId, pending.Username, pending.MapCode, pending.CompletedAtMs, pending.OwnMatch);
                        }
                        OnReplayReady?.Invoke(matchId, p.PlayerId, file);
                    } catch (Exception ex) {
                        Logger.Log(LogLevel.Error, "CelesteRanked", $"[Replay] Handling download replay fialed: {ex}");
                    }
                },
                false
            ).AsTask();
        });
    }

    /// <summary>
    /// Only MATCH_NOT_FOUND carrying both ids is handled. Other errors leave pending entries
    /// waiting. Lobby errors match only if MatchId is the compound "lobby:" form.
    /// </summary>
    public void OnReplayFetchError(S2C_ErrorPayload p) {
        if (p.Code != "MATCH_NOT_FOUND" || p.MatchId == null || p.PlayerId == null) {
            return;
        }
        (string MatchId, string PlayerId) key = (p.MatchId, p.PlayerId);
        if (!_pendingReplayFetches.TryGetValue(key, out PendingReplayFetch pending)) {
            return;
        }
        // The entry is dropped when the error arrives with zero retries left, which is the seventh
        // error after the initial request.
        if (pending.RetriesLeft <= 0) {
            _pendingReplayFetches.Remove(key);
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Replay] Giving up on {p.PlayerId}'s replay for match {p.MatchId}. Never became available");
            OnReplayUnavailable?.Invoke(p.MatchId, p.PlayerId);
            return;
        }
        // Decrement and requeue; a later request may succeed and call back with the download URL.
        _pendingReplayFetches[key] = pending with {
            RetriesLeft = pending.RetriesLeft - 1
        };
        // Timers are not deduplicated. Each error adds one, and each expiry re-sends once.
        _replayRetryTimers.Add(new ReplayRetryTimer {
            MatchId = p.MatchId,
            PlayerId = p.PlayerId,
            Remaining = ReplayFetchRetryInterval,
        });
    }

    /// <summary>
    /// Must be called every frame for retries to fire. The loop runs backwards so RemoveAt does not
    /// skip the next timer.
    /// </summary>
    public void Tick() {
        for (int i = _replayRetryTimers.Count - 1; i >= 0; i--) {
            ReplayRetryTimer timer = _replayRetryTimers[i];
            timer.Remaining -= Monocle.Engine.DeltaTime;
            if (timer.Remaining > 0f) continue;
            _replayRetryTimers.RemoveAt(i);
            // Re-fire if our pending entry still exists (the timer may have outlived the playerId
            // because the disconnect / new-match path cleared it)
            if (_pendingReplayFetches.ContainsKey((timer.MatchId, timer.PlayerId))) {
                if (TryParseLobbyReplayId(timer.MatchId, out string lobbyId, out int mapIndex)) {
                    CelesteRankedModule.Client.SendLobbyReplayDownloadRequest(lobbyId, mapIndex, timer.PlayerId);
                } else {
                    CelesteRankedModule.Client.SendReplayDownloadRequest(timer.MatchId, timer.PlayerId);
                }
            }
        }
    }

    // -- Pending-request bookkeeping

    private readonly record struct PendingReplayFetch(
        bool Persist,
        string? Username,
        string? MapCode,
        long? CompletedAtMs,
        bool OwnMatch,
        int RetriesLeft
    );

    /// <summary>
    /// A class so that Tick's change to Remaining on the local variable persists in the list.
    /// </summary>
    private class ReplayRetryTimer {
        public string MatchId = "";
        public string PlayerId = "";
        public float Remaining;
    }

    // -- Persist / load helpers

    private static void PersistReplay(ReplayFile file, string matchId, string playerId, string? username, string? mapCode, long? completedAtMs, bool ownMatch) {
        try {
            string folder = GetLocalReplayFolder(matchId, playerId, username, mapCode, completedAtMs, ownMatch);
            Directory.CreateDirectory(folder);

            string name = SanitizeFileName(string.IsNullOrEmpty(username) ? playerId : username);
            string path = Path.Combine(folder, name + ".clrp");
            // Overwrites any file of the same name. Two players whose names sanitize alike in one
            // match folder share a path.
            File.WriteAllBytes(path, ReplaySerializer.Serialize(file));
            Logger.Log(LogLevel.Info, "CelesteRanked", $"[Replay] Saved to {path}");
        } catch (Exception e) {
            // A failed save is only logged. Callers still raise OnReplayReady.
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Replay] Failed to save replay: {e.Message}");
        }
    }

    public static bool HasLocalReplay(string matchId, string playerId, string? username, string? mapCode, long? completedAtMs, bool ownMatch) {
        try {
            string folder = GetLocalReplayFolder(matchId, playerId, username, mapCode, completedAtMs, ownMatch);
            string name = SanitizeFileName(string.IsNullOrEmpty(username) ? playerId : username);
            return File.Exists(Path.Combine(folder, name + ".clrp"));
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Uses the machine's local time zone, so the same match can get different folder names on
    /// machines in different zones.
    /// </summary>
    public static string GetLocalReplayFolder(string matchId, string playerId, string? username, string? mapCode, long? completedAtMs, bool ownMatch) {
        DateTime dt = completedAtMs.HasValue
            ? DateTimeOffset.FromUnixTimeMilliseconds(completedAtMs.Value).LocalDateTime
            : DateTime.Now;
        string ts = dt.ToString("yyyy-MM-dd_HH-mm-ss");
        // On platforms that disallow ':' in file names, the colons in lobby ids become '_'.
        string mapPart = SanitizeFileName(string.IsNullOrEmpty(mapCode) ? matchId : mapCode!);
        string name = ts + "_" + mapPart;
        // Route own matches under "My Replays", everyone else's under "Other Replays".
        string subfolder = ownMatch ? MyReplaysFolder : OtherReplaysFolder;
        // The "My Replays"/"Other Replays" strings here must stay identical to ReplayFiles'
        // constants, or the library scan will not see these files.
        return Path.Combine(ReplayFiles.RootFor(subfolder), name);
    }

    /// <summary>
    /// Replaces the platform's invalid characters first, then always '/', '\\' and "..". For
    /// example, "../x" becomes ".._x" and then "___x", so a name cannot step into a parent folder.
    /// </summary>
    public static string SanitizeFileName(string s) {
        foreach (char c in Path.GetInvalidFileNameChars()) {
            s = s.Replace(c, '_');
        }

        return s.Replace('/', '_').Replace('\\', '_').Replace("..", "__");
    }
}
