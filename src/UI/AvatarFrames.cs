using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Celeste.Mod.CelesteRanked.Restart;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

// the avatar frames (avatars/<hash>.png), fetched by hash, cached on disk and
// made into textures. broken frames are remembered so a bad file isn't fetched
// over and over, failed downloads back off for a while before retrying.
internal static class AvatarFrames {
    private static string CacheDir => RankedPaths.AvatarCache;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// the hash goes into a file path and a url, so only 64 lowercase hex chars pass; an uppercase
    /// hash counts as broken.
    /// </summary>
    private static readonly Regex HashPattern = new("^[0-9a-f]{64}$", RegexOptions.Compiled);
    private static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(30);

    private sealed class Frame {
        public required MTexture Texture;
        public required VirtualTexture Virtual;
        public required Texture2D Image;
        public required byte[] Bytes;
    }

    /// <summary>
    /// these four are only touched on the main thread (Get and Finish); the background fetch works
    /// on files and the network only.
    /// </summary>
    private static readonly Dictionary<string, Frame> Loaded = [];
    private static readonly HashSet<string> InFlight = [];
    private static readonly HashSet<string> Broken = [];
    private static readonly Dictionary<string, DateTime> RetryAt = [];

    // a hash that isn't a valid sha256 or whose frame couldn't be decoded counts as broken
    public static bool IsBroken(string hash) => !HashPattern.IsMatch(hash) || Broken.Contains(hash);

    public static MTexture Get(string hash) {
        // make sure the texture still has its data, otherwise a graphics device reset
        // may have wiped it
        if (Loaded.TryGetValue(hash, out Frame frame)) {
            KeepAlive(frame);
            return frame.Texture;
        }

        if (IsBroken(hash) || InFlight.Contains(hash))
            return null;
        // an expired entry stays until a later success, it just stops blocking a new fetch.
        if (RetryAt.TryGetValue(hash, out DateTime retryAt) && DateTime.UtcNow < retryAt)
            return null;

        // marked before the task starts so the next frame's call doesn't start a second download;
        // Finish clears it.
        InFlight.Add(hash);
        _ = Task.Run(() => FetchAsync(hash));
        return null;
    }

    // a device reset can swap the virtual texture's texture for another one or dispose
    // ours; the kept bytes let the image be decoded again and put back in place
    private static void KeepAlive(Frame frame) {
        if (frame.Virtual.Texture == frame.Image && !frame.Image.IsDisposed)
            return;

        // whatever replaced our image in the virtual texture isn't needed anymore
        if (frame.Virtual.Texture != null && frame.Virtual.Texture != frame.Image)
            frame.Virtual.Texture.Dispose();
        if (frame.Image.IsDisposed)
            frame.Image = Decode(frame.Bytes);
        frame.Virtual.Texture = frame.Image;
    }

    /// <summary>
    /// ToHexString gives uppercase hex, hence the case-insensitive compare.
    /// </summary>
    private static bool MatchesHash(byte[] bytes, string hash)
        => Convert.ToHexString(SHA256.HashData(bytes)).Equals(hash, StringComparison.OrdinalIgnoreCase);

    private static async Task FetchAsync(string hash) {
        string path = Path.Combine(CacheDir, $"{hash}.png");
        byte[] bytes = null;
        try {
            // a file that doesn't hash right was cut off mid-write or otherwise
            // damaged, it gets deleted and picked up fresh instead of sticking around
            if (File.Exists(path)) {
                byte[] cached = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
                if (MatchesHash(cached, hash))
                    bytes = cached;
                else
                    File.Delete(path);
            }

            if (bytes == null) {
                bytes = await Http.GetByteArrayAsync($"{CelesteRankedModule.ApiBaseUrl}/avatars/{hash}.png").ConfigureAwait(false);
                if (!MatchesHash(bytes, hash))
                    throw new InvalidDataException("frame didn't match its hash");
                // a failed cache write is only logged, the downloaded bytes still get used.
                await WriteCacheAsync(path, bytes).ConfigureAwait(false);
            }
        } catch (Exception e) {
            // a failed frame backs off for a while, otherwise every render call would queue
            // up another download
            bytes = null;
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Avatar] Couldnt get frame {hash}, retrying later: {e.Message}");
        }

        // Finish runs on the main thread since decoding needs the graphics device and the
        // collections have no locks.
        await MainThreadHelper.Schedule(() => Finish(hash, bytes));
    }

    private static async Task WriteCacheAsync(string path, byte[] bytes) {
        try {
            Directory.CreateDirectory(CacheDir);
            // written under a temp name and swapped in, otherwise a crash or quit mid-write
            // leaves a half-file in the cache
            string tmp = path + ".tmp";
            await File.WriteAllBytesAsync(tmp, bytes).ConfigureAwait(false);
            File.Move(tmp, path, overwrite: true);
        } catch (Exception e) {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Avatar] Couldnt cache frame: {e.Message}");
        }
    }

    // the encoded bytes are kept around so a texture can be rebuilt after the
    // graphics device has been reset
    private static Texture2D Decode(byte[] bytes) {
        using MemoryStream stream = new(bytes);
        return Texture2D.FromStream(Engine.Graphics.GraphicsDevice, stream);
    }

    private static void Finish(string hash, byte[] bytes) {
        InFlight.Remove(hash);
        if (bytes == null) {
            // e.g. a failure now blocks new fetches for the next 30 seconds.
            RetryAt[hash] = DateTime.UtcNow + RetryAfter;
            return;
        }

        try {
            Texture2D image = Decode(bytes);
            // the virtual texture comes with its own blank texture of that size, which is disposed
            // and replaced by the decoded image.
            VirtualTexture virt = VirtualContent.CreateTexture($"ranked-avatar-{hash}", image.Width, image.Height, Color.Transparent);
            virt.Texture?.Dispose();
            virt.Texture = image;
            Loaded[hash] = new Frame { Texture = new MTexture(virt), Virtual = virt, Image = image, Bytes = bytes };
            RetryAt.Remove(hash);
        } catch (Exception e) {
            // a frame that passed its hash but won't decode stays broken, unlike download failures
            // which are retried.
            Broken.Add(hash);
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Avatar] Frame {hash} isnt usable png: {e.Message}");
        }
    }
}
