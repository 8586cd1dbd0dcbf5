/*
 * Coordinates watching a replay: it requests the primary file and any ghost files from the
 * fetcher, waits when a map must first be looked up or generated, and starts playback once the
 * primary file is present. Watch, WatchLobby and WatchLocalFile each reset the shared watch state
 * and set IsWaiting when a lookup or generation is outstanding. OnReplayReady and
 * OnRplayUnavailable accept only replies for the current match and known players, keeping the
 * primary and buffering ghost files. Launch starts playback of the primary, then loads buffered
 * ghosts, and later ghosts load directly. Cancel and a missing primary clear everything.
 * CancelPendingLookup only lifts the wait.
 */
using System;
using System.Collections.Generic;
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.Navigation;
using Celeste.Mod.CelesteRanked.Replay.Playback;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.Replay
{
    public sealed class WatchReplayFlow
    {
        private readonly ReplayFetcher _fetcher;
        /// <summary>
        /// Invoked at the start of every successful Launch, before any save or playback setup.
        /// </summary>
        private readonly Action _onGenerationConsumed;

        public WatchReplayFlow(ReplayFetcher fetcher, Action onGenerationConsumed)
        {
            _fetcher = fetcher;
            _onGenerationConsumed = onGenerationConsumed;
        }

        /// <summary>
        /// True while a map lookup or generation is outstanding. It makes new watch requests return
        /// early and keeps OnReplayReady from launching.
        /// </summary>
        public bool IsWaiting { get; private set; }
        public bool HasPrimaryFile => _watchFlowPrimaryFile != null;

        private string _watchFlowMatchId;
        private string _watchFlowPrimaryId;
        private string _watchFlowTargetRoom;
        private ReplayFile _watchFlowPrimaryFile;
        private string _watchFlowSourcePath;
        /// <summary>
        /// Ghost files that arrived before playback started, keyed by player id; a second file for
        /// the same player replaces the first, and Launch empties it.
        /// </summary>
        private readonly Dictionary<string, ReplayFile> _watchFlowGhostFilesWaiting = new();
        /// <summary>
        /// Also serves as the set of accepted player ids in OnReplayReady; the primary is added
        /// too, except for local files.
        /// </summary>
        private readonly Dictionary<string, string> _watchFlowUsernames = new();
        /// <summary>
        /// Cancel never resets it, and neither does any watch call, so ghost colours keep cycling
        /// across sessions.
        /// </summary>
        private int _watchFlowTintCursor;

        /// <summary>
        /// Starts playback of a race replay. Primary first, then ghosts in (potentially) racer join order
        /// </summary>
        public void Watch(string matchId, string mapCode, string primaryId,
            string primaryUsername, List<(string PlayerId, string Username)> ghosts,
            long? completedAtMs, string targetRoomName = null)
        {
            // While a request is pending, the new one is dropped whole and the existing watch
            // state is left untouched.
            if (IsWaiting)
            {
                Logger.Log(LogLevel.Info, "CelesteRanked", "[Replay] Ignoring WatchReplay. Anotherone is already in flight");
                return;
            }
            _watchFlowMatchId = matchId;
            _watchFlowPrimaryId = primaryId;
            _watchFlowTargetRoom = targetRoomName;
            _watchFlowPrimaryFile = null;
            _watchFlowSourcePath = null;
            _watchFlowGhostFilesWaiting.Clear();
            _watchFlowUsernames.Clear();

            _watchFlowUsernames[primaryId] = primaryUsername;
            // A ghost listed twice, or with the primary's id, overwrites the earlier username
            // entry.
            foreach (var (pid, uname) in ghosts) _watchFlowUsernames[pid] = uname;

            // Get lookup through otherone before we request a replay
            if (mapCode != CelesteRankedModule.Match.MapCode)
            {
                // We will get Resolution message
                IsWaiting = true;
                // IsWaiting is set before the lookup goes out, so a primary replay that arrives
                // first is stored rather than launched.
                CelesteRankedModule.Client.SendMapLookup(mapCode);
            }

            // All replay requests go out at once whether or not a lookup is pending; replies may
            // arrive in any order.
            _fetcher.RequestReplay(matchId, primaryId, false, primaryUsername, mapCode, completedAtMs, false);
            foreach (var (pid, uname) in ghosts)
                _fetcher.RequestReplay(matchId, pid, false, uname, mapCode, completedAtMs, false);
        }

        /// <summary>
        /// Watch a finished lobby session. Only a single player's run is played back, and custom maps
        /// must already be installed.
        /// </summary>
        public bool WatchLobby(string lobbyId, int mapIndex, string mapSource, string mapCode, string label,
            string playerId, string username, long? completedAtMs, out string missingMapName,
            string targetRoomName = null)
        {
            // Stays null on every path except a custom map that is not installed.
            missingMapName = null;
            if (IsWaiting)
            {
                Logger.Log(LogLevel.Info, "CelesteRanked", "[Replay] Ignoring WatchLobbyReplay. Anotherone is already in flight");
                // Returns true here although nothing was started, so the caller does not treat the
                // ignored request as a missing map.
                return true;
            }

            // For example, lobby "abc" at map index 2 gives "lobby:abc:2", the key that
            // OnReplayReady later compares against.
            string matchId = $"lobby:{lobbyId}:{mapIndex}";
            bool custom = mapSource == "custom";
            if (custom)
            {
                string sid = ParseLobbyCustomSid(label, out _);
                if (AreaData.Get(sid) == null)
                {
                    missingMapName = sid;
                    return false;
                }
            }
            else if (string.IsNullOrEmpty(mapCode))
            {
                // A built-in map with no map code fails with missingMapName still null.
                return false;
            }

            _watchFlowMatchId = matchId;
            _watchFlowPrimaryId = playerId;
            _watchFlowTargetRoom = targetRoomName;
            _watchFlowPrimaryFile = null;
            _watchFlowSourcePath = null;
            _watchFlowGhostFilesWaiting.Clear();
            _watchFlowUsernames.Clear();
            _watchFlowUsernames[playerId] = username;

            // Custom maps never trigger a lookup, since they were confirmed installed above.
            if (!custom && mapCode != CelesteRankedModule.Lobby.CurrentMapCode)
            {
                IsWaiting = true;
                CelesteRankedModule.Client.SendMapLookup(mapCode);
            }

            // A lobby watch requests only this one player, so no ghosts are ever involved.
            _fetcher.RequestReplay(matchId, playerId, false, username, mapCode, completedAtMs, false);
            return true;
        }

        /// <summary>
        /// A custom map's label carries its side as a suffix ("SID [A]"), but the area is looked up by the
        /// raw SID. Strip that suffix before asking the game for the area.
        /// </summary>
        private static string ParseLobbyCustomSid(string label, out char side)
        {
            side = 'A';
            // Only the first " [" is used. For example, "Foo [B]" gives tag 3, side 'B' and the
            // name "Foo".
            int tag = label.IndexOf(" [", StringComparison.Ordinal);
            // A label without " [" or without a closing "]", such as "Foo [B", is returned whole
            // with side 'A'.
            if (tag < 0 || !label.EndsWith("]", StringComparison.Ordinal)) return label;
            side = label[tag + 2];
            return label.Substring(0, tag);
        }

        /// <summary>
        /// Called when MapLookup resolved successfully, but nothing is there to play back
        /// </summary>
        public void CancelPendingLookup()
        {
            // The match state and any stored primary file are kept; only the waiting gate is
            // lifted.
            IsWaiting = false;
        }

        public void Cancel()
        {
            IsWaiting = false;
            _watchFlowMatchId = null;
            _watchFlowPrimaryId = null;
            _watchFlowTargetRoom = null;
            _watchFlowPrimaryFile = null;
            _watchFlowSourcePath = null;
            _watchFlowGhostFilesWaiting.Clear();
            _watchFlowUsernames.Clear();
        }

        public void OnRplayUnavailable(string matchId, string PlayerId)
        {
            // Only the primary becoming unavailable ends the flow; a missing ghost is simply never
            // loaded.
            if(matchId == _watchFlowMatchId && PlayerId == _watchFlowPrimaryId)
            {
                Cancel();
            }
        }

        public void OnReplayReady(string matchId, string playerId, ReplayFile file)
        {
            // Replies for an earlier or different match are dropped.
            if (matchId != _watchFlowMatchId) return;
            // The explicit primary check matters for local files, whose username map stays empty.
            if (playerId != _watchFlowPrimaryId && !_watchFlowUsernames.ContainsKey(playerId)) return;

            if (playerId == _watchFlowPrimaryId)
            {
                _watchFlowPrimaryFile = file;
                // While waiting, the primary is only stored; Launch has to be called once the
                // lookup or generation finishes.
                if (!IsWaiting) Launch();
                return;
            }

            // Until the primary is here and playback has started, just store the files for Launch
            if (_watchFlowPrimaryFile == null || IsWaiting)
            {
                // Ghosts are buffered both before the primary arrives and while a wait is pending.
                _watchFlowGhostFilesWaiting[playerId] = file;
                return;
            }
            // Once playback is running, a late ghost joins straight away and takes the next tint.
            LoadGhost(playerId, file);
        }

        /// <summary>
        /// Plays a replay straight from a local file
        /// </summary>
        public bool WatchLocalFile(ReplayFile file, string sourcePath)
        {
            // Unlike Watch, this reports the refusal to the caller with false.
            if (IsWaiting) return false;

            // An installed map launches at once; otherwise the file must carry enough to
            // regenerate the map.
            bool installed = AreaData.Get(file.MapSID) != null;
            GenerationInputs inputs = default;
            if (!installed && !TryReadGenerationInputs(file, out inputs))
            {
                // A file written before version 5, or one that wasn't generated at all. There's nothing here to replay it from.
                Logger.Log(LogLevel.Warn, "CelesteRanked",
                    $"[Replay] {file.MapSID} not installed and the replay has no generation inputs to rebuild it");
                return false;
            }

            _watchFlowMatchId = file.RecordingId;
            _watchFlowPrimaryId = file.PlayerId;
            _watchFlowTargetRoom = null;
            _watchFlowPrimaryFile = file;
            _watchFlowSourcePath = sourcePath;
            _watchFlowGhostFilesWaiting.Clear();
            // The username map stays empty, so there are no ghosts and no username is known for
            // the player.
            _watchFlowUsernames.Clear();

            // We don't know the replayer's username / remote race state
            // When we already have map generated, we can playback straight away
            if (installed)
            {
                Launch();
                return true;
            }

            // We don't have the map, generate it and wait till it's ready
            IsWaiting = true;
            // IsWaiting stays true until Launch or Cancel runs.
            GenerationFlow.Instance.StartGeneration(inputs);
            return true;
        }

        internal static bool TryReadGenerationInputs(ReplayFile file, out GenerationInputs inputs)
        {
            inputs = default;
            // An empty seed or a ConfigVersion of 0 means the file carries no generation inputs.
            if (string.IsNullOrEmpty(file.Seed) || file.ConfigVersion == 0) return false;

            // If any one of the four settings fails to parse, the result is false with inputs left
            // at default.
            if (!Enum.TryParse(file.GenLength, out MapLength length) ||
                !Enum.TryParse(file.GenDifficulty, out Difficulty difficulty) ||
                !Enum.TryParse(file.GenDashes, out NumDashes dashes) ||
                !Enum.TryParse(file.GenStrawberries, out StrawberryDensity strawberries)) return false;

            // An empty Tier is passed on as null; a missing or unreadable blueprint is also passed
            // as null.
            inputs = new GenerationInputs(file.Seed,
                new GenerationVersions(file.PoolVersion, file.ConfigVersion, file.CodeVersion),
                length, difficulty, dashes, strawberries, ReadBlueprint(file),
                string.IsNullOrEmpty(file.Tier) ? null : file.Tier, file.ExcludedMaps);
            return true;
        }

        private static MapBlueprint ReadBlueprint(ReplayFile file)
        {
            byte[] bytes = file.Blueprint;
            // A null or empty blueprint is treated as absent without trying to parse it.
            if (bytes == null || bytes.Length <= 0) return null;

            try
            {
                return MapBlueprint.FromBytes(bytes);
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Replay] Unreadable blueprint, rebuilding from the seed instead: {e.Message}");
                return null;
            }
        }

        public void Launch()
        {
            // Without a primary file nothing happens, and IsWaiting is left as it was.
            if (_watchFlowPrimaryFile == null) return;
            // The wait is cleared before the callback and playback setup, so ghosts arriving later
            // load directly.
            IsWaiting = false;
            _onGenerationConsumed();

            // Replay playback needs a save to run against, and parts of the world read SaveData.Instance on load
            OverworldNavigation.EnsureDebugSave();
            // Runs after EnsureDebugSave, so SaveData.Instance is set up before playback starts.
            SaveData.Instance.AfterInitialize();

            ReplayPlayer.StartPlayback(_watchFlowPrimaryFile, _watchFlowSourcePath);
            // A seek is queued only when a target room was given; local-file watches never set
            // one.
            if (_watchFlowTargetRoom != null)
                ReplayPlayer.SeekToRoomOnNextBind(_watchFlowTargetRoom);

            // Buffered ghosts load after the primary's playback has started, in dictionary order,
            // each taking the next tint.
            foreach (var (id, file) in _watchFlowGhostFilesWaiting)
                LoadGhost(id, file);
            _watchFlowGhostFilesWaiting.Clear();
        }

        private static readonly Color[] GhostTints =
        {
            new(0.9f, 0.3f, 0.3f),
            new(0.3f, 0.5f, 0.9f),
            new(0.3f, 0.9f, 0.4f),
        };

        private void LoadGhost(string playerId, ReplayFile file)
        {
            // Falls back to the player id when no username is known.
            string username = _watchFlowUsernames.TryGetValue(playerId, out var u) ? u : playerId;
            // The cursor wraps, so the fourth ghost loaded reuses the first tint, since 3 % 3 = 0.
            ReplayPlayer.LoadGhost(file, playerId, username, GhostTints[_watchFlowTintCursor++ % GhostTints.Length]);
        }
    }
}
