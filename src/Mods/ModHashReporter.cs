/*
 * Collects a lowercase hex hash for each loaded mod that has metadata and sends the list to the
 * server through the module's client. The hashing runs once, on a background task, and later
 * reports reuse that task's result. UnzippedMods separately lists mods that have a directory path
 * but no archive path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Celeste.Mod;

namespace Celeste.Mod.CelesteRanked.Mods;

/// <summary>
/// Sends the hash of every loaded mod to the server.
/// </summary>
internal static class ModHashReporter
{
    // Hashes are computed once and reused for every report.
    static Task<Net.ModHash[]>? _hashes;

    /// <summary>
    /// Mods loaded directly from a folder rather than a .zip.
    /// </summary>
    public static List<string> UnzippedMods()
        => Everest.Modules.Select(m => m.Metadata)
            .Where(m => m != null && !string.IsNullOrEmpty(m.PathDirectory) && string.IsNullOrEmpty(m.PathArchive))
            .Select(m => m!.Name)
            .ToList();

    public static void ReportAsync()
    {
        // The first call starts hashing on the thread pool; later calls reuse the same task, so
        // the hashes are computed only once per process.
        _hashes ??= Task.Run(HashLoadedMods);

        // The send runs only if hashing finished without a fault or cancellation, and is skipped
        // if the client is null at that point. Each call attaches a new continuation, so each call
        // sends once.
        _hashes.ContinueWith(t => CelesteRankedModule.Client?.SendModHashes(t.Result),
            TaskContinuationOptions.OnlyOnRanToCompletion);
    }

    static Net.ModHash[] HashLoadedMods()
    {
        List<Net.ModHash> hashes = new List<Net.ModHash>();

        foreach (EverestModule mod in Everest.Modules)
        {
            EverestModuleMetadata? metadata = mod.Metadata;
            
            if (metadata == null)
            {
                continue;
            }
            
            // Mods whose hash is empty or cannot be read are left out, so the array can be shorter
            // than the module count.
            string? hash = TryHash(metadata);
            if (hash != null) hashes.Add(new Net.ModHash(metadata.Name, hash));
        }

        Logger.Log(LogLevel.Info, "CelesteRanked", $"[Integrity] Hashed {hashes.Count} mods");
        return hashes.ToArray();
    }

    static string? TryHash(EverestModuleMetadata meta)
    {
        try
        {
            byte[] raw = meta.Hash;
            // Convert.ToHexString gives uppercase digits, so the bytes 0xAB 0x01 become "AB01" and
            // then "ab01".
            return raw != null && raw.Length > 0 ? Convert.ToHexString(raw).ToLowerInvariant() : null;
        }
        catch (Exception e)
        {
            // The failure is logged and null is returned so that one unreadable mod does not stop
            // the others from being hashed.
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Integrity] Could not hash {meta.Name}: {e.Message}");
            return null;
        }
    }
}
