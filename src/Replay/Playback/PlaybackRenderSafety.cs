/*
 * Wraps Level.Render so a render exception does not escape. On a crash it logs the error and
 * blacklists the type that declares the throwing method. It then removes every entity of exactly
 * that type, ends the sprite batch, and reports each type once.
 */
using System;
using System.Collections.Generic;
using Celeste.Mod.CelesteRanked.Diagnostics;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.Replay.Playback;

internal static class PlaybackRenderSafety
{
    /// <summary>
    /// Type names already reported, so repeated crashes of one type report once.
    /// </summary>
    private static readonly HashSet<string> _reportedTypes = new();

    public static void SafeOrigRender(On.Celeste.Level.orig_Render orig, Level self)
    {
        try { orig(self); }
        catch (Exception ex) { HandleRenderCrash(self, ex); }
    }

    private static void HandleRenderCrash(Level level, Exception ex)
    {
        var typeName = ex.TargetSite?.DeclaringType?.FullName;
        Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Playback] Render crashed on substitute entity ({typeName ?? "unknown type"}). Removing it and continuing. {ex}");

        if (typeName != null)
        {
            ReplayPlayer.BlacklistSubstituteType(typeName);

            // The entity list is snapshotted before removal. Only exact full-name matches are
            // removed, not subclasses.
            foreach (var e in level.Entities.ToArray())
            {
                if (e.GetType().FullName == typeName)
                    e.RemoveSelf();
            }
        }

        // Ends a batch the crash may have left open. Any error here, such as no batch having
        // begun, is swallowed.
        try { Draw.SpriteBatch.End(); } catch { }

        if (_reportedTypes.Add(typeName ?? ex.GetType().FullName ?? "unknown"))
            CrashReporter.Report("playback-render", ex, false);
    }
}
