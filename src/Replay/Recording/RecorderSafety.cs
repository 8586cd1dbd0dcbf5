using System;
using System.Collections.Generic;
using Celeste.Mod.CelesteRanked.Diagnostics;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteRanked.Replay.Recording
{
    /// <summary>
    /// Shared defence for the recording-side On.* handlers: a throwing lookup or encoder must report and
    /// let the original run rather than break the live session it was only observing.
    /// </summary>
    internal static class RecorderSafety
    {
        /// <summary>
        /// Keyed by label and never cleared, so each label is reported at most once per process.
        /// </summary>
        private static readonly HashSet<string> _reported = new();

        /// <summary>
        /// One report per recorder that keeps failing, so a broken lookup can't flood the log.
        /// </summary>
        public static void TryRecord(string what, Action recordCall)
        {
            try
            {
                recordCall();
            }
            catch (Exception exception)
            {
                // Repeat failures for the same label are swallowed without any log.
                if (!_reported.Add(what)) return;

                Logger.Log(LogLevel.Error, "CelesteRanked",
                    $"[Recorder] Failed to record {what}. Live effect unaffected, but this event will be missing in replay. {exception}");
                CrashReporter.Report($"recorder:{what}", exception, userAllowed: false);
            }
        }
    }
}
