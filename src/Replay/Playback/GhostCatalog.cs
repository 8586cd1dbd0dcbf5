/*
 * Lists replay files that could serve as ghosts for the active replay. Scan takes the name of the
 * folder holding excludePath and looks in a folder of that name under both the My Replays and
 * Other Replays roots. It reads each .clrp header and marks a candidate valid only if the header
 * reads and passes IsCompatible. Invalid files are still listed, with a reason.
 */
using System.Collections.Generic;
using System.IO;
using Celeste.Mod.CelesteRanked.Replay.Recording;

namespace Celeste.Mod.CelesteRanked.Replay.Playback;

public sealed class GhostCandidate
{
    public bool IsValid;
    public ReplayFile Header;
    public string Path = "";
    public string DisplayName = "";
    public string InvalidReason = "";
}

public static class GhostCatalog
{
    /// <summary>
    /// MapSID must match. Seed and MapCode are compared only when the active replay has them, so an
    /// empty active seed accepts any candidate seed.
    /// </summary>
    public static bool IsCompatible(ReplayFile active, ReplayFile candidate)
    {
        if (active.MapSID != candidate.MapSID) return false;
        if (!string.IsNullOrEmpty(active.Seed) && active.Seed != candidate.Seed) return false;
        if (!string.IsNullOrEmpty(active.MapCode) && active.MapCode != candidate.MapCode) return false;
        return true;
    }

    /// Same exact match-folder in My + Other, filter to MapSID/Seed compatible.
    public static List<GhostCandidate> Scan(ReplayFile active, string excludePath = null)
    {
        var list = new List<GhostCandidate>();
        // The match folder comes from excludePath, so without it there is nothing to scan.
        if (excludePath == null) return list;
        // For …/Match42/a.clrp this yields Match42.
        var match = Path.GetFileName(Path.GetDirectoryName(excludePath));
        if (string.IsNullOrEmpty(match)) return list;

        foreach (var dir in MatchFolders(match))
        {
            if (!Directory.Exists(dir)) continue;
            foreach (var path in Directory.GetFiles(dir, "*.clrp"))
            {
                // Skips the active file itself, ignoring case.
                if (string.Equals(path, excludePath, System.StringComparison.OrdinalIgnoreCase)) continue;
                // Falls back to the file name when the header has no replay name.
                var cand = new GhostCandidate { Path = path, DisplayName = Path.GetFileNameWithoutExtension(path) };
                if (ReplayFiles.TryReadHeader(path, out var file, out var reason))
                {
                    cand.Header = file;
                    if (!string.IsNullOrEmpty(file.ReplayName)) cand.DisplayName = file.ReplayName;
                    cand.IsValid = IsCompatible(active, file);
                    if (!cand.IsValid) cand.InvalidReason = "Different map/seed";
                }
                else
                {
                    cand.IsValid = false;
                    cand.InvalidReason = reason;
                }
                list.Add(cand);
            }
        }
        return list;
    }

    private static IEnumerable<string> MatchFolders(string matchFolderName)
    {
        // My Replays results come before Other Replays.
        yield return Path.Combine(ReplayFiles.RootFor("My Replays"), matchFolderName);
        yield return Path.Combine(ReplayFiles.RootFor("Other Replays"), matchFolderName);
    }
}
