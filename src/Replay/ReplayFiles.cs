namespace Celeste.Mod.CelesteRanked.Replay;

using System;
using System.IO;
using global::Celeste.Mod.CelesteRanked.Replay.Recording;
using global::Celeste.Mod.CelesteRanked.Restart;

// Paths and on-disk scanning for the saved-replay library. The Browse Replays overlay used to do
// this inline; the val-console commands need the same view (list / load / info / find) without
// reaching into engine code, so it lives here in one place.
internal static class ReplayFiles {
    /// <summary>
    /// These must stay identical to ReplayFetcher's folder constants, which build the save paths.
    /// </summary>
    public const string MyReplaysFolder = "My Replays";
    public const string OtherReplaysFolder = "Other Replays";

    public static string Root => RankedPaths.Replays;

    public static string RootFor(string folder) => Path.Combine(Root, folder);

    // Reads just the header. Never throws: a corrupt or unreadable file comes back as a soft error.
    public static bool TryReadHeader(string path, out ReplayFile? header, out string error) {
        try {
            // Reads the whole file even though only the header is parsed.
            byte[] data = File.ReadAllBytes(path);
            header = ReplaySerializer.DeserializeHeader(data);
            error = "";
            return true;
        } catch (Exception e) {
            header = null;
            // Only InvalidDataException messages are shown. IO or permission errors are reported
            // as "Corrupt file".
            error = e is InvalidDataException ? e.Message : "Corrupt file";
            return false;
        }
    }
}
