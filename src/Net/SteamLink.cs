/*
 * Links the player's Steam account through a browser sign-in and keeps the resulting token in a
 * file. Begin starts a background task that asks the server for a link code, opens the returned
 * URL, then polls the status endpoint until it gets a token, a final answer or a timeout. That
 * task writes Status, Code and FailureReason, which other code reads. Token is read lazily from a
 * file under RankedPaths.Root, and setting it rewrites or deletes that file. Forget clears the
 * token and returns the state to Idle.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Celeste.Mod.CelesteRanked.Navigation;
using Celeste.Mod.CelesteRanked.Restart;

namespace Celeste.Mod.CelesteRanked.Net;

public static class SteamLink
{
    public enum State
    {
        Idle,
        Waiting,
        Linked,
        Failed
    }

    /// <summary>
    /// Begin moves this to Waiting, the background task ends it at Linked or Failed, and Forget
    /// returns it to Idle.
    /// </summary>
    public static State Status { get; private set; } = State.Idle;
    public static string FailureReason { get; private set; } = "";
    /// <summary>
    /// An eight-character server code is shown with a dash after the fourth character; a code of
    /// any other length is shown as received.
    /// </summary>
    public static string Code { get; private set; } = "";

    /// <summary>
    /// One client is shared by every request, and each request gives up after 15 seconds.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    private const int PollIntervalMs = 2000;
    /// <summary>
    /// 600,000 ms at 2,000 ms per poll allows at most 300 status requests.
    /// </summary>
    private const int PollTimeoutMs = 600_000;

    private static string TokenPath
        => System.IO.Path.Combine(RankedPaths.Root, "link.token");

    private static string _token;
    /// <summary>
    /// Once set, the file is not read again, even if that first read failed.
    /// </summary>
    private static bool _loaded;

    public static string Token
    {
        get
        {
            if (!_loaded)
            {
                _loaded = true;
                try
                {
                    _token = System.IO.File.Exists(TokenPath)
                        ? System.IO.File.ReadAllText(TokenPath).Trim()
                        : null;
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Link] Couldn't read token: {e.Message}");
                    _token = null;
                }
            }
            // An empty or whitespace-only file gives null, the same as a missing file.
            return string.IsNullOrEmpty(_token) ? null : _token;
        }
        // Setting also marks the token as loaded, so the getter won't reread the file and replace
        // the new value.
        private set
        {
            _token = value;
            _loaded = true;
            try
            {
                // Null or empty removes the file instead of writing an empty one.
                if (string.IsNullOrEmpty(value))
                {
                    if (System.IO.File.Exists(TokenPath))
                        System.IO.File.Delete(TokenPath);
                    return;
                }
                // Creates the folder first, so the write works even if it does not exist yet.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(TokenPath));
                System.IO.File.WriteAllText(TokenPath, value);
            }
            catch (Exception e)
            {
                // Disk errors are only logged, and the in-memory token keeps the new value.
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Link] Couldn't save token: {e.Message}");
            }
        }
    }

    public static void Forget()
    {
        Token = null;
        Status = State.Idle;
        FailureReason = "";
    }

    public static void Begin()
    {
        // A call made while polling is ignored, but a call from Linked or Failed starts a fresh
        // attempt.
        if (Status == State.Waiting) return;
        Status = State.Waiting;
        FailureReason = "";
        Code = "";
        // Callers don't await this and follow progress through Status instead.
        Task.Run(RunAsync);
    }

    private static async Task RunAsync()
    {
        StartResponse start;
        try
        {
            using var res = await Http.PostAsync(CelesteRankedModule.ApiBaseUrl + "/link/start", null).ConfigureAwait(false);
            res.EnsureSuccessStatusCode();
            string json = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The server wraps its reply in a "data" field, which Envelope unwraps.
            start = JsonSerializer.Deserialize<Envelope<StartResponse>>(json).Data;
            Code = start.Code.Length == 8 ? start.Code[..4] + "-" + start.Code[4..] : start.Code;
        }
        catch (Exception e)
        {
            Fail("Couldnt reach server: " + e.Message);
            return;
        }

        try { WebLink.TryOpen(start.Url); }
        catch (Exception e) { Fail($"Couldnt open browser :( Go to {start.Url} manually. ({e.Message})"); return; }

        Logger.Log(LogLevel.Info, "CelesteRanked", "[Link] Waiting for steam sign in");

        int waited = 0;
        while (waited < PollTimeoutMs)
        {
            // The delay comes before each request, so the first poll is sent two seconds after the
            // browser opens.
            await Task.Delay(PollIntervalMs).ConfigureAwait(false);
            waited += PollIntervalMs;
            StatusResponse res;
            try
            {
                string url = $"{CelesteRankedModule.ApiBaseUrl}/link/status/{start.Code}?secret={Uri.EscapeDataString(start.PollSecret)}";
                string json = await Http.GetStringAsync(url).ConfigureAwait(false);
                res = JsonSerializer.Deserialize<Envelope<StatusResponse>>(json).Data;
            }
            catch
            {
                // A failed request or parse skips only this poll, but the time still counts toward
                // the timeout.
                continue; 
            }

            if (res.Status == "pending")
                continue;

            // Any status other than "pending", or "ready" without a token, ends the attempt as
            // expired.
            if (res.Status == "ready" && !string.IsNullOrEmpty(res.Token))
            {
                // The token is saved before Status becomes Linked, so a reader that sees Linked
                // finds the token already set.
                Token = res.Token;
                Status = State.Linked;
                Logger.Log(LogLevel.Info, "CelesteRanked", "[Link] Steam account linked");
                return;
            }

            Fail("That sign in expired. Try again.");
            return;
        }

        Fail("Timed out waiting for the sign in.");
    }

    private static void Fail(string reason)
    {
        Status = State.Failed;
        FailureReason = reason;
        Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Link] {reason}");
    }

    private sealed record StartResponse(
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("url")] string Url,
        [property: JsonPropertyName("pollSecret")] string PollSecret);

    private sealed record StatusResponse(
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("token")] string Token);

    private sealed record Envelope<T>([property: JsonPropertyName("data")] T Data);
}
