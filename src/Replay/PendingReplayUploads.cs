/*
 * Holds replay bytes on disk, one .clrp file per match id, until the server confirms the upload.
 * Save writes the file, Load reads it back, Clear deletes it, and PendingMatchIds rebuilds match
 * ids from the file names. Every operation catches its exceptions and logs them, returning null,
 * nothing, or the ids gathered so far instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Celeste.Mod.CelesteRanked.Replay;

/// <summary>
/// The replays the server has not confirmed yet, held on disk until it does.
/// </summary>
internal static class PendingReplayUploads
{
    public const string FolderName = "Pending Uploads";

    public static string Dir => ReplayFiles.RootFor(FolderName);

    // Match ids can contain ':', which is not legal inside a Windows file name, so encode it.
    static string Encode(string matchId) => matchId.Replace(":", "%3A");
    /// <summary>
    /// Reverses Encode so listed names round-trip, e.g. file "abc%3A7.clrp" gives match id "abc:7".
    /// </summary>
    static string Decode(string fileName) => fileName.Replace("%3A", ":");

    static string PathFor(string matchId) => Path.Combine(Dir, Encode(matchId) + ".clrp");

    public static void Save(string matchId, byte[] bytes)
    {
        try
        {
            // CreateDirectory does nothing if the folder already exists, so it is safe on every
            // save.
            Directory.CreateDirectory(Dir);
            // Saving the same match id again overwrites the earlier held file.
            File.WriteAllBytes(PathFor(matchId), bytes);
            Logger.Log(LogLevel.Info, "CelesteRanked", $"[Replay] Held {bytes.Length} bytes on disk for {matchId} until upload confirms");
        }
        catch (Exception e)
        {
            Logger.Log(LogLevel.Error, "CelesteRanked", $"[Replay] Could not hold replay for {matchId} on disk: {e.Message}");
        }
    }

    public static byte[] Load(string matchId)
    {
        try
        {
            string path = PathFor(matchId);
            // A missing file returns null, the same as a failed read.
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch (Exception e)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Replay] Could not read held replay for {matchId}: {e.Message}");
            return null;
        }
    }

    public static void Clear(string matchId)
    {
        try
        {
            string path = PathFor(matchId);
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception e)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Replay] Could not clear held replay for {matchId}: {e.Message}");
        }
    }

    public static List<string> PendingMatchIds()
    {
        var ids = new List<string>();
        try
        {
            // With no folder yet, nothing is held, so an empty list returns without logging.
            if (!Directory.Exists(Dir)) return ids;
            foreach (string f in Directory.EnumerateFiles(Dir, "*.clrp"))
                ids.Add(Decode(Path.GetFileNameWithoutExtension(f)));
        }
        catch (Exception e)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Replay] Could not list held replays: {e.Message}");
        }
        return ids;
    }
}
