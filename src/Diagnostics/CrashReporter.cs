using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Celeste.Mod.CelesteRanked.Diagnostics;

/// <summary>
/// Crash reporting: sends an unhandled exception's message and stack trace to the API.
///
/// Everything here runs on the game's threads and must never throw or stall, because a
/// failure inside the crash logger would mask the original crash. Reports are one-way and
/// fire-and-forget; they are additionally gated on the player's telemetry opt-in.
/// </summary>
public static class CrashReporter
{
    /// <summary>Long enough that one failing call does not flood the log; short enough that a
    /// second, different failure in the same session is still caught.</summary>
    static readonly TimeSpan SameContextCoolDown = TimeSpan.FromMinutes(1);

    static readonly Dictionary<string, DateTime> LastSent = new();

    // Per-session cap so a hard loop -- an exception thrown every frame -- cannot turn
    // the player's machine into a report firehose.
    const int MaxReportsPerSession = 20;
    static int _sentCount;

    // Absolute paths in stack traces carry the player's Windows username, so the home
    // directory is scrubbed before anything leaves the machine.
    static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    [return: NotNullIfNotNull("text")]
    static string? Scrub(string? text) =>
        !string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(Home)
            ? text.Replace(Home, "~")
            : text;

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    static readonly string ModVersion =
        CelesteRankedModule.Instance.Metadata.VersionString ?? "unknown";

    /// <summary>
    /// Report a failure. <paramref name="userAllowed"/> is for a ticket the player chose
    /// to send, which goes through whether or not automatic reporting is switched on.
    /// </summary>
    public static void Report(string context, Exception ex, bool userAllowed = false)
    {
        if (!ShouldSend(context, userAllowed)) return;
        // The task is discarded because ReportAsync catches everything itself.
        _ = ReportAsync(context, ex.Message, ex.ToString());
    }

    public static void Report(string context, string message)
    {
        if (!ShouldSend(context, userAllowed: false)) return;
        _ = ReportAsync(context, message, stackTrace: null);
    }

    static bool ShouldSend(string context, bool userAllowed = false)
    {
        if (!userAllowed && !CelesteRankedModule.Settings.PlsSendMeYourCrashReports)
            return false;

        // Reports can come from several threads, so the count and the map change under one lock.
        lock (LastSent)
        {
            DateTime now = DateTime.UtcNow;
            // The cap is checked before the cooldown and covers player-approved tickets too, so
            // after 20 sends in a session nothing goes out, whatever the context.
            if (_sentCount >= MaxReportsPerSession) return false;
            if (LastSent.TryGetValue(context, out DateTime previous) &&
                now - previous < SameContextCoolDown)
                return false;
            // The time is stored only when a report is sent, so repeats don't push the window
            // back. For example, a send at 0:00 blocks a repeat at 0:30 but allows one at 1:00.
            LastSent[context] = now;
            // A deduplicated repeat does not count against the cap either: the cap
            // bounds distinct reports, which is the point of bounding it.
            _sentCount++;
            return true;
        }
    }

    static async Task ReportAsync(string context, string message, string? stackTrace)
    {
        // Swallowed on purpose. If the crash reporter fails there is nowhere useful to
        // report that to, and surfacing it would hide the failure it was trying to capture.
        try
        {
            string body = BuildBody(context, message, stackTrace);
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            await Http.PostAsync(
                CelesteRankedModule.ApiBaseUrl + "/mod/crash-report",
                content).ConfigureAwait(false);
        }
        catch { }
    }

    static string BuildBody(string context, string message, string? stackTrace) =>
        JsonSerializer.Serialize(new Payload(
            context,
            Scrub(message),
            Scrub(stackTrace),
            ModVersion,
            global::Celeste.Celeste.Instance?.Version.ToString() ?? "unknown"));

    /// <summary>
    /// The lowercase member names become the JSON keys as written, since no naming policy is set.
    /// </summary>
    record Payload(
        string context,
        string message,
        string? stackTrace,
        string modVersion,
        string celesteVersion);

    /// <summary>
    /// Synchronous flush for the process-exit handler, which cannot await. Bounded, so a
    /// dead network cannot hold the game open past its own crash.
    /// </summary>
    public static void ReportFatal(string context, Exception ex)
    {
        // This skips ShouldSend, so a fatal report is never held back by the cap or the cooldown
        // and doesn't count toward either.
        if (!CelesteRankedModule.Settings.PlsSendMeYourCrashReports) return;
        try
        {
            // If the 3 seconds pass, Wait returns false and the post carries on in the background,
            // bounded by the client's 5-second timeout.
            ReportAsync(context, ex.Message, ex.ToString())
                .Wait(TimeSpan.FromSeconds(3));
        }
        catch { }
    }
}
