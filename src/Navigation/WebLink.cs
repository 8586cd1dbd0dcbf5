/*
 * Opens http or https links with the system's default handler. TryOpen returns false for null or
 * relative URLs, for other schemes, and when the launch throws; on failure it logs only the host.
 */
using System;
using System.Diagnostics;

namespace Celeste.Mod.CelesteRanked.Navigation;

public static class WebLink
{
    public static string Label(string text) => text + " (opens browser)";

    public static bool TryOpen(string url)
    {
        if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return false;

        try
        {
            // UseShellExecute hands the URL to the shell's handler instead of running it as a
            // program.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception e)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[WebLink] Couldnt open link to {uri.Host}: {e.Message}");
            return false;
        }
    }
}
