/*
 * Sends replay bytes to a server with an HTTP PUT and fetches them with a GET, both through one
 * shared HttpClient. Neither method throws to its caller: a non-success status or an exception is
 * only logged as a warning. The caller's callback runs only when the status code indicates
 * success. Because the awaits use ConfigureAwait(false), that callback may run on a thread-pool
 * thread rather than the thread that started the call.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Celeste.Mod.CelesteRanked.Net;
using Celeste.Mod.CelesteRanked.Replay.Recording;

namespace Celeste.Mod.CelesteRanked.Replay;

public static class ReplayHttpClient
{
    /// <summary>
    /// One client instance is reused by every upload and download instead of being created per
    /// request.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient();

    public static async Task UploadAsync(string uploadUrl, byte[] data, Action onSuccess)
    {
        try
        {
            using HttpContent content = new ByteArrayContent(data);
            // The body is sent as raw binary with no other content headers set.
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            HttpResponseMessage res = await Http.PutAsync(uploadUrl, content).ConfigureAwait(false);
            if (res.IsSuccessStatusCode)
                onSuccess();
            else
                Logger.Log(LogLevel.Warn, "CelesteRanked",
                    $"[Replay] Upload failed: {(int)res.StatusCode} {res.ReasonPhrase}");
        }
        catch (Exception e)
        {
            // The inner exception's message is appended when there is one, because the outer
            // message of a failed request often leaves out the underlying cause.
            Logger.Log(LogLevel.Warn, "CelesteRanked",
                $"[Replay] Upload exception ({data.Length} bytes): {e.Message}" +
                (e.InnerException != null ? $" -> {e.InnerException.Message}" : ""));
        }
    }

    public static async Task DownloadAsync(string downloadUrl, Action<byte[]> onSuccess)
    {
        try
        {
            HttpResponseMessage res = await Http.GetAsync(downloadUrl).ConfigureAwait(false);
            if (res.IsSuccessStatusCode)
            {
                // The whole response body is buffered in memory before it is handed to the
                // callback.
                byte[] data = await res.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                onSuccess(data);
            }
            else
                Logger.Log(LogLevel.Warn, "CelesteRanked",
                    $"[Replay] Download failed: {(int)res.StatusCode} {res.ReasonPhrase}");
        }
        catch (Exception e)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Replay] Download exception: {e.Message}");
        }
    }
}
