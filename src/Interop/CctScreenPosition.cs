/*
 * Publishes Madeline's screen position over HTTP from two threads. After each level update the
 * game thread writes her camera-relative position into static fields, and a background thread
 * answers requests on localhost by reading those fields. Load subscribes the level hooks before it
 * starts the listener, so the hooks stay attached even when the listener fails to start. Unload
 * aborts the listener, which ends the request loop.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;
using Celeste.Mod.CelesteRanked.Mods;
using Celeste.Mod.CelesteRanked.Replay.Playback;
using Celeste.Mod.Core;
using Celeste.Mod.UI;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteRanked.Interop;

// Serves /cct/madelineScreenPosition on the debug RC port with Madeline's screen
// position. The bodies follow CCT's own responses: the no-query form gives the
// position alone, the query form also says whether it lies in the given bounds.
internal static class CctScreenPosition {
    /// <summary>
    /// Handle compares only the request's absolute path with this, so query strings don't matter
    /// and any other path gets a 404.
    /// </summary>
    private const string Path = "/cct/madelineScreenPosition";

    /// <summary>
    /// Null when the listener failed to start or after Unload, and Listen reads it again on each
    /// pass of its loop.
    /// </summary>
    private static HttpListener? _listener;
    private static Thread? _thread;
    /// <summary>
    /// Written by the game thread in Store and read by the listener thread in Handle; it starts
    /// false, so requests before the first level update get the player-not-found error.
    /// </summary>
    private static volatile bool _hasPlayer;
    private static float _x, _y;

    public static void Load() {
        Everest.Events.Level.OnAfterUpdate += OnLevelAfterUpdate;
        Everest.Events.Level.OnEnd += OnLevelEnd;

        // Uses Everest's debug RC port when that setting is positive, otherwise 32270; the prefix
        // binds to localhost only.
        int port = CoreModule.Settings.DebugRCPort > 0 ? CoreModule.Settings.DebugRCPort : 32270;
        try {
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://localhost:{port}/");
            _listener.Start();
        } catch (Exception e) {
            Logger.Log(LogLevel.Warn, "CelesteRanked",
                $"[CCT] Couldn't serve {Path} on port {port}: {e.Message}");
            // Leaving the listener null means no thread starts, yet the level hooks above stay
            // subscribed and keep storing positions with nothing serving them.
            _listener = null;
            return;
        }

        // A background thread does not keep the process alive when the game exits.
        _thread = new Thread(Listen) { IsBackground = true, Name = "CelesteRanked cct screen position" };
        _thread.Start();
        Logger.Log(LogLevel.Info, "CelesteRanked",
            $"[CCT] Serving http://localhost:{port}{Path}");
    }

    public static void Unload() {
        Everest.Events.Level.OnAfterUpdate -= OnLevelAfterUpdate;
        Everest.Events.Level.OnEnd -= OnLevelEnd;
        // Aborting makes the blocked GetContext in Listen throw, which breaks its loop; the thread
        // is dropped without a join.
        try { _listener?.Abort(); } catch {}
        _listener = null;
        _thread = null;
    }

    private static void OnLevelAfterUpdate(Level self) {
        // a replay drives Madeline, so her state is the frame at the cursor rather
        // than something read out of live entities
        if (ReplayPlayer.IsPlaying && !ReplayPlayer.InPractice) {
            var frame = ReplayPlayer.CurrentPlayerFrame;
            // Replay frames hold world coordinates, so the camera is subtracted: a frame at (400,
            // 200) with the camera at (320, 180) stores (80, 20), and a nonzero Visible counts as
            // the player being present.
            Store(frame.Visible != 0, new Vector2(frame.X, frame.Y) - self.Camera.Position);
            return;
        }

        var madeline = self.Tracker.GetEntity<Player>();
        // With no tracked Player, for example after a death, the position is stored as zero and
        // the flag as false.
        Store(madeline != null, madeline == null ? Vector2.Zero : madeline.Position - self.Camera.Position);
    }

    private static void OnLevelEnd(Level level, Monocle.Scene nextScene, ref bool shouldReloadPortraits, ref bool shouldDissociateEntities) {
        // Clears only the flag; the old coordinates stay but are never served, because Handle
        // checks the flag first.
        _hasPlayer = false;
    }

    private static void Store(bool hasPlayer, Vector2 position) {
        _x = position.X;
        _y = position.Y;
        // The flag is written after both coordinates.
        _hasPlayer = hasPlayer;
    }

    private static void Listen() {
        // Stops once _listener is nulled by Unload or has stopped listening; requests are handled
        // one at a time on this thread.
        while (_listener is { IsListening: true } listener) {
            HttpListenerContext ctx;
            try {
                ctx = listener.GetContext();
            } catch {
                break; // aborted on unload
            }
            try {
                Handle(ctx);
            } catch (Exception e) {
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[CCT] Request failed: {e.Message}");
            } finally {
                // The response is closed even when Handle throws, so a client is never left
                // waiting.
                ctx.Response.Close();
            }
        }
    }

    private static void Handle(HttpListenerContext c) {
        // A null Url also fails this comparison and gets the 404.
        if (c.Request.Url?.AbsolutePath != Path) {
            c.Response.StatusCode = 404;
            Write(c, "text/plain", "Not found");
            return;
        }

        // a client that accepts text/plain gets CCT's error for that accept type
        bool wantsPlainText = Array.IndexOf(c.Request.AcceptTypes ?? Array.Empty<string>(), "text/plain") >= 0;

        // browser pages fetch this from their own origin
        c.Response.AddHeader("Access-Control-Allow-Origin", "*");

        // This check comes before the player check, so a text/plain client gets error 7 even when
        // Madeline is missing.
        if (wantsPlainText) {
            Write(c, "text/plain", Error(7, "The Accept type 'text/plain' not supported by this endpoint"));
            return;
        }
        if (!_hasPlayer) {
            Write(c, "application/json", Error(4, "An Exception occurred: Player not found (maybe dead?)"));
            return;
        }

        // Both coordinates are copied once so the bounds test and the reply use the same values.
        float px = _x, py = _y;
        NameValueCollection query = c.Request.QueryString;
        string? rawX = query["x"], rawY = query["y"], rawW = query["width"], rawH = query["height"];

        // If any of the four parameters is missing, the reply gives the position alone with zero
        // bounds; a query with only x and y also takes this path.
        if (rawX == null || rawY == null || rawW == null || rawH == null) {
            Write(c, "application/json", Ok(px, py, 0, 0, 0, 0, false));
            return;
        }
        // The parameters are parsed in the order x, y, width, height, and only the first failure
        // is reported, with its raw text echoed into the message.
        if (!int.TryParse(rawX, out int x)) {
            Write(c, "application/json", Error(4, $"An Exception occurred: Couldn't parse x '{rawX}' to an integer"));
            return;
        }
        if (!int.TryParse(rawY, out int y)) {
            Write(c, "application/json", Error(4, $"An Exception occurred: Couldn't parse y '{rawY}' to an integer"));
            return;
        }
        if (!int.TryParse(rawW, out int width)) {
            Write(c, "application/json", Error(4, $"An Exception occurred: Couldn't parse width '{rawW}' to an integer"));
            return;
        }
        if (!int.TryParse(rawH, out int height)) {
            Write(c, "application/json", Error(4, $"An Exception occurred: Couldn't parse height '{rawH}' to an integer"));
            return;
        }

        // Both edges are inclusive: with x=0 and width=320, px from 0 through 320 is in bounds,
        // while a negative width such as x=10, width=-5 can never match.
        bool inBounds = px >= x && px <= x + width && py >= y && py <= y + height;
        Write(c, "application/json", Ok(px, py, x, y, width, height, inBounds));
    }

    /// <summary>
    /// Built as a hand-written JSON string in CCT's field order, with Num formatting the two
    /// floats.
    /// </summary>
    private static string Ok(float px, float py, int x, int y, int w, int h, bool inBounds) =>
        $"{{\"madelineScreenPosition\":{{\"X\":{Num(px)},\"Y\":{Num(py)}}},\"x\":{x},\"y\":{y},\"width\":{w},\"height\":{h}," +
        $"\"isInBounds\":{(inBounds ? "true" : "false")},\"errorCode\":0,\"errorMessage\":\"OK\"}}";

    /// <summary>
    /// Backslashes and double quotes are escaped so the message fits inside the JSON string
    /// literal.
    /// </summary>
    private static string Error(int code, string message) =>
        $"{{\"errorCode\":{code},\"errorMessage\":\"{message.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"}}";

    // whole floats keep their decimal point (312.0)
    private static string Num(float v) {
        // Round-trip formatting with the invariant culture gives "312" for 312, which becomes
        // "312.0", while "12.5" and exponent forms such as "1E+20" stay unchanged.
        string s = v.ToString("R", CultureInfo.InvariantCulture);
        return s.Contains('.') || s.Contains('E') ? s : s + ".0";
    }

    /// <summary>
    /// Encodes first so Content-Length counts UTF-8 bytes rather than characters.
    /// </summary>
    private static void Write(HttpListenerContext c, string contentType, string body) {
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        c.Response.ContentType = contentType;
        c.Response.ContentLength64 = bytes.Length;
        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }
}
