using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Celeste.Mod.CelesteRanked.Replay.Recording;

namespace Celeste.Mod.CelesteRanked.Replay;

/// <summary>One saved replay as the saved-replays tab lists it, read from the file's header.</summary>
internal sealed record LocalReplayEntry(string Path, string PlayerName, string Opponent, float TotalTimeSeconds,
    bool Completed, long RecordedAtUnix);

// The saved-replay library per folder of ReplayFiles ("My Replays", "Other Replays"): the headers of
// every .clrp under it, newest first, read once until Invalidate.
internal static class LocalReplayIndex {
    private static readonly Dictionary<string, List<LocalReplayEntry>> _byFolder = new();

    public static void Invalidate() => _byFolder.Clear();

    public static int Count(string folder) => Get(folder).Count;

    /// <summary>Files whose header can't be read are left out.</summary>
    public static IReadOnlyList<LocalReplayEntry> Get(string folder) {
        if (_byFolder.TryGetValue(folder, out var cached))
            return cached;
        var entries = new List<LocalReplayEntry>();
        string root = ReplayFiles.RootFor(folder);
        if (Directory.Exists(root)) {
            foreach (string path in Directory.EnumerateFiles(root, "*.clrp", SearchOption.AllDirectories)) {
                if (!ReplayFiles.TryReadHeader(path, out ReplayFile? h, out string error)) {
                    Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Replay] Skipping {path}: {error}");
                    continue;
                }
                string me = h!.Participants.FirstOrDefault(p => p.PlayerId == h.PlayerId)?.Username ?? h.PlayerId;
                string opponent = h.Participants.FirstOrDefault(p => p.PlayerId != h.PlayerId)?.Username ?? "";
                entries.Add(new LocalReplayEntry(path, me, opponent, h.TotalTimeSeconds, h.Completed, h.RecordedAtUnix));
            }
        }
        entries.Sort((a, b) => b.RecordedAtUnix.CompareTo(a.RecordedAtUnix));
        return _byFolder[folder] = entries;
    }

    /// <summary>The whole replay, or null when the file can't be read.</summary>
    public static ReplayFile? Load(string path) {
        try {
            return ReplaySerializer.Deserialize(File.ReadAllBytes(path));
        } catch (Exception e) {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Replay] Couldn't load {path}: {e.Message}");
            return null;
        }
    }
}
