/*
 * Keeps a WebSocket session with the ranked server. A background loop connects, authenticates with
 * a Steam ticket or link token, reads whole text or binary messages, and reconnects with a growing
 * delay after each drop, while a second loop sends heartbeats and aborts a silent socket. Received
 * messages never reach game code directly: they become closures on a concurrent queue that the
 * game empties on its main thread through DrainQueue. Outgoing frames from any thread are chained
 * onto one task, so only one send is in flight at a time. Progress and result messages sent while
 * disconnected or before authentication are held and replayed once the server confirms the
 * connection. Start must run before anything can be sent, and a permanent auth error or a
 * replaced-session close cancels both loops until Start is called again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Celeste.Mod.CelesteRanked;

namespace Celeste.Mod.CelesteRanked.Net;

/// <summary>
/// Code runs on the connection loop's pool thread, on heartbeat continuations and on the game's
/// main thread. Shared flags are volatile or are handed over through concurrent queues.
/// </summary>
public sealed class RankedClient : IDisposable
{
    /// <summary>
    /// A new socket replaces this one on every connection attempt in ConnectAndRun. SendNowAsync
    /// copies it to a local first because it can change between a check and a use.
    /// </summary>
    private ClientWebSocket _ws;
    /// <summary>
    /// There is one source per Start call. Cancelling it ends the connection loop, the heartbeat
    /// loop and any receive in progress, and nothing reconnects until Start creates a new one.
    /// </summary>
    private CancellationTokenSource _cts;

    /// <summary>
    /// Reconnecting cannot help after these error codes. StopReconnectingIfPermaAuthFailure cancels
    /// _cts when an error event carries one of them, AUTH_NEEDS_LINK included.
    /// </summary>
    private static readonly HashSet<string> PermanentErrors = new()
    {
        "AUTH_INVALID",
        "AUTH_BANNED",
        "NOT_RANKED_INSTANCE",
        "ALPHA_LOCKED",
        "AUTH_NEEDS_LINK"
    };

    /// <summary>
    /// It is set only when the server sends connected, and cleared on every backoff or replaced
    /// close. It is volatile because the receive thread writes it and game calls to Send read it.
    /// </summary>
    private volatile bool _authenticated;

    /// <summary>
    /// Backoff schedule: the first retry waits 5 s and each further failed attempt adds 5 s, capped
    /// at 30 s, so consecutive waits are 5, 10, 15, 20, 25, 30, 30 s. A connected message resets it
    /// to 5 s.
    /// </summary>
    private const int ReconnectDelayMs = 5000;
    private const int ReconnectDelayStepMs = 5000;
    private const int ReconnectDelayMaxMs = 30000;

    /// <summary>
    /// This is the close status that ConnectAndRun treats as the session being taken over by
    /// another login. Receiving it cancels reconnecting instead of retrying.
    /// </summary>
    private const int ReplacedCloseCode = 4001;

    /// <summary>
    /// Records whether the last connect carried a link token, so an AUTH_NEEDS_LINK answer can tell
    /// a refused token apart from a connect that sent none.
    /// </summary>
    private volatile bool _sentLinkToken;

    // Track connection lifetime so drops can be described.
    private DateTime _connectedAt;
    /// <summary>
    /// Updated on every frame that ReceiveAsync returns. The heartbeat loop's silence check and
    /// DescribeDrop read it.
    /// </summary>
    private DateTime _lastReceivedAt;
    /// <summary>
    /// Reset to false on each new connection and set by the first heartbeat.ack. A server that
    /// never acknowledges heartbeats is therefore never treated as dead for being quiet.
    /// </summary>
    private bool _serverAcksHeartbeats;
    /// <summary>
    /// These two are filled only when a connection that had been up fails with an exception. The
    /// report waits for the next successful connect so it can include how long the outage lasted.
    /// </summary>
    private DateTime _droppedAt;
    private string _pendingDropReport;
    /// <summary>
    /// It is static, so the throttle on drop reports is shared by every instance in the process.
    /// </summary>
    private static DateTime _lastDropReportAt;

    // Outgoing frames are sent one at a time, in the order they were queued. Two control messages that overlap would corrupt the WebSocket.
    private Task _sendChain = Task.CompletedTask;
    /// <summary>
    /// Guards the read-and-replace of _sendChain. Sends can be queued at the same time from the
    /// main thread, from the receive loop when it replays held messages, and from the heartbeat
    /// loop.
    /// </summary>
    private readonly object _sendChainLock = new object();

    // Message types that are safe to send again after a reconnect, and could otherwise be lost in the gap between the old and the new connection.
    private static readonly HashSet<string> RetryAfterReconnect = new()
    {
        "match.room_complete",
        "match.death",
        "match.strawberry",
        "match.result",
        "match.forfeit"
    };

    // The subset that has to be sent for the match that was current when it was queued.
    private static readonly HashSet<string> RetryRequiresMatchIdCheck = new()
    {
        "match.result",
        "match.forfeit"
    };

    /// <summary>
    /// Closures built off the main thread wait here until DrainQueue runs them on the main thread.
    /// These are event dispatches, disconnect notices and incoming ghost data.
    /// </summary>
    private readonly ConcurrentQueue<Action> _queue = new();
    /// <summary>
    /// Holds deferred sends of RetryAfterReconnect types. Only Dispatch empties it, when connected
    /// arrives, so entries stay here for the whole outage.
    /// </summary>
    private readonly ConcurrentQueue<Action> _pendingProgressSends = new();

    /// <summary>
    /// The wait before the next reconnect. BackOffAndRetry reads it and then raises it, and
    /// Dispatch resets it on connected.
    /// </summary>
    private int _reconnectDelayMs = ReconnectDelayMs;
    /// <summary>
    /// Heartbeats are checked every 15 s, so a server that goes quiet right after a frame is
    /// detected at the first check past 40 s of silence. That is 45 s after its last frame, in the
    /// aligned case.
    /// </summary>
    private static readonly TimeSpan SilenceTimeout = TimeSpan.FromSeconds(40);
    /// <summary>
    /// Minimum gap between two drop reports sent to the crash reporter.
    /// </summary>
    private static readonly TimeSpan DropReportInterval = TimeSpan.FromMinutes(10);

    public RankedClient()
    {
        // OnError is raised inside DrainQueue, so this handler runs on the main thread. A
        // permanent error only stops reconnecting once the game drains the queue.
        OnError += StopReconnectingIfPermaAuthFailure;
    }

    /// <summary>
    /// Raised through _queue, so handlers run during DrainQueue. It fires once per backoff and once
    /// for a replaced-session close.
    /// </summary>
    public event Action OnDisconnected;

    /// <summary>
    /// Server clock minus local clock in milliseconds. It is recomputed from the timestamp of every
    /// text message that Dispatch parses, and stays zero until the first one arrives.
    /// </summary>
    public long ClockOffsetMs { get; private set; }

    /// <summary>
    /// Local time corrected by the last offset. Example: a message stamped 1,000,500 arriving when
    /// the local clock reads 1,000,000 gives an offset of 500, so this returns local time plus 500.
    /// Network latency is folded into the offset.
    /// </summary>
    public long ServerNowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ClockOffsetMs;

    public bool IsConnected => _ws?.State == WebSocketState.Open;
    /// <summary>
    /// The flag alone can stay true after the socket breaks, because only BackOffAndRetry or a
    /// replaced close clear it. Checking the socket state as well makes this false as soon as the
    /// socket leaves Open.
    /// </summary>
    public bool IsAuthenticated => _authenticated && IsConnected;

    /// <summary>Whether a match id still matches the match that is current now, so a result queued for one match is not sent for the next one after the match is left or the client reconnects.</summary>
    public Func<string, bool> IsMatchIdStillCurrent { get; set; }

    /// <summary>
    /// Runs for every error event, not only auth errors. Codes outside PermanentErrors, other than
    /// AUTH_NEEDS_LINK, pass through with no effect.
    /// </summary>
    private void StopReconnectingIfPermaAuthFailure(S2C_ErrorPayload p)
    {
        if (p.Code == "AUTH_NEEDS_LINK")
        {
            // A refused link (stale or already used token) must not keep reconnecting with the same token forever.
            if (_sentLinkToken)
            {
                // This runs only when this connection actually sent a token; without one, nothing
                // was refused.
                SteamLink.Forget();
            }

            // Set for AUTH_NEEDS_LINK whether or not a token was sent. The same code is also in
            // PermanentErrors, so the check below stops reconnecting too.
            CelesteRankedModule.NeedsSteamLink = true;
        }

        if (PermanentErrors.Contains(p.Code))
        {
            Logger.Log(LogLevel.Error, "CelesteRanked", $"[WS] Perma auth failure ({p.Code}). Stopping reconnect");
            // Cancels the token shared by ConnectionLoop and HeartbeatLoop. The current receive
            // throws and both loops exit instead of backing off.
            _cts?.Cancel();
        }
    }

    /// <summary>
    /// Can be called again to restart. getSteamTicket is invoked before every connection attempt,
    /// so each attempt uses a freshly fetched ticket.
    /// </summary>
    public void Start(string serverUrl, Func<string> getSteamTicket, string modVersion, ModEntry[] loadedMods, string displayName = "")
    {
        // The old loops hold the old token, not the field, so cancelling before replacing _cts
        // makes them stop while the new loops get a fresh token.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        // The connection loop runs on the thread pool, so Start returns without waiting for the
        // connect.
        _ = Task.Run(() => ConnectionLoop(serverUrl, getSteamTicket, modVersion, loadedMods, displayName, _cts.Token));
        // Not wrapped in Task.Run because the loop's first action is awaiting Task.Delay, so this
        // call returns at once.
        _ = HeartbeatLoop(_cts.Token);
    }

    public void Dispose()
    {
        // Cancelling first means that whatever the receive throws next, the backoff delay is
        // cancelled and the loop ends instead of reconnecting.
        _cts?.Cancel();
        _ws?.Dispose();
    }

    /// <summary>Call from the game's main thread to flush received messages into your game logic.</summary>
    public void DrainQueue()
    {
        // Runs every closure queued so far, including ones other threads add while draining. A
        // failing handler is logged and reported, and the rest still run.
        while (_queue.TryDequeue(out var handler))
        {
            try
            {
                // Payload deserialization also happens here, inside the closures from
                // GetDispatchAction, so a malformed payload surfaces as a handler failure.
                handler();
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Warn, "CelesteRanked", $"[WS] handler failed: {e}");
                Diagnostics.CrashReporter.Report("ws-handler", e);
            }
        }
    }

    /// <summary>Sends a chat message to the match.</summary>
    public void SendChatMessage(string matchId, string text)
    {
        // chat.message is not in RetryAfterReconnect, so chat sent while disconnected is dropped.
        SendChatSend(matchId, text, lobbyId: null);
    }

    /// <summary>Sends a chat message to a lobby.</summary>
    public void SendLobbyChatMessage(string lobbyId, string text)
    {
        // Same path as match chat, with a null matchId instead of a null lobbyId.
        SendChatSend(matchId: null, text, lobbyId);
    }

    /// <summary>
    /// Runs until cancelled, until a replaced-session close, or until there is neither a ticket nor
    /// a link token. Each pass is one connection: ConnectAndRun returns when the server closes, and
    /// throws when the connection fails or breaks. Both paths wait through BackOffAndRetry before
    /// the next pass.
    /// </summary>
    private async Task ConnectionLoop(string serverUrl, Func<string> getSteamTicket, string modVersion, ModEntry[] loadedMods, string displayName, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Fetched again on every pass; a ticket from an earlier attempt is not reused.
            var steamTicket = getSteamTicket();
            if (steamTicket == null && SteamLink.Token == null)
            {
                // No ticket and nothing to link with, so we cannot authenticate and looping would spam the server.
                Logger.Log(LogLevel.Info, "CelesteRanked", "[WS] No steam ticket and no link token, waiting for the player to link");
                CelesteRankedModule.NeedsSteamLink = true;
                // Leaves the loop for good with no retry scheduled; connecting again takes another
                // Start.
                break;
            }

            try
            {
                await ConnectAndRun(serverUrl, steamTicket, modVersion, loadedMods, displayName, ct);

                // A replaced-session close cancels the token before ConnectAndRun returns
                // normally. Backing off here would queue a second OnDisconnected before the
                // cancelled delay ended the loop.
                if (ct.IsCancellationRequested) break;

                // Reached for any server close other than a replaced session. No drop report is
                // kept on this path.
                if (!await BackOffAndRetry("Server closed the connection", ct))
                {
                    break;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The filter sends any cancellation not caused by our own token to the general
                // handler below, so it is retried.
                break;
            }
            catch (Exception e)
            {
                // Example: if a socket that connected 120 s earlier breaks, the message carries
                // the DescribeDrop text with "up 120s". If ConnectAsync itself failed,
                // _connectedAt is still default and only the exception message is used.
                var message = "Disconnected: " + e.Message;
                // Only a connection that was up is worth reporting going down.
                if (_connectedAt != default)
                {
                    _droppedAt = DateTime.UtcNow;
                    _pendingDropReport = DescribeDrop(e);
                    message = "Disconnected: " + _pendingDropReport;
                }

                if (!await BackOffAndRetry(message, ct))
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Builds one line for the log and the crash reporter from the exception chain and the session
    /// state at the moment of the drop.
    /// </summary>
    private string DescribeDrop(Exception ex)
    {
        var now = DateTime.UtcNow;

        // Looks for a SocketException one and two levels down the InnerException chain. A deeper
        // one is not found, and the socket= part is then left out.
        var socketException = ex.InnerException as System.Net.Sockets.SocketException
            ?? ex.InnerException?.InnerException as System.Net.Sockets.SocketException;

        var description = new StringBuilder(ex.GetType().Name);
        if (ex is WebSocketException webException)
        {
            // WebSocketErrorCode names the WebSocket-level failure, which the exception type alone
            // does not.
            description.Append($" ({webException.WebSocketErrorCode})");
        }

        if (socketException != null)
        {
            description.Append($" socket={socketException.SocketErrorCode}");
        }

        description.Append($": {ex.Message}");

        if (ex.InnerException != null)
        {
            description.Append($" | inner {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
        }

        // Example: a drop 120 s after connecting and 3.2 s after the last frame appends " | up
        // 120s, last message 3.2 ago". Uptime has no decimals and silence has one.
        description.Append($" | up {(now - _connectedAt).TotalSeconds:F0}s, last message {(now - _lastReceivedAt).TotalSeconds:F1} ago");
        // Reads match and lobby state from CelesteRankedModule on the receive-loop thread. ", in
        // lobby" is added only while in a lobby.
        description.Append($", match {CelesteRankedModule.Match.State}{(CelesteRankedModule.Lobby.InLobby ? ", in lobby" : "")}");

        return description.ToString();
    }

    /// <summary>
    /// Called after each successful connect. It does nothing unless a drop has been recorded since
    /// the last one.
    /// </summary>
    private void ReportPendingDrop()
    {
        if (_pendingDropReport == null) return;

        // The connection is back, so the earlier drop can be reported now.
        var report = $"{_pendingDropReport} | reconnected after {(DateTime.UtcNow - _droppedAt).TotalSeconds:F0}s";
        // Cleared before the throttle check, so a report that falls inside the interval is
        // discarded, not held for later.
        _pendingDropReport = null;

        // Example: if one drop was reported and another reconnects 4 minutes later, the second is
        // only logged; one reconnecting 11 minutes later is reported.
        if (DateTime.UtcNow - _lastDropReportAt < DropReportInterval)
        {
            return;
        }
        _lastDropReportAt = DateTime.UtcNow;

        Diagnostics.CrashReporter.Report("ws-disconnect", report);
    }

    /// <summary>Tells the game it is disconnected, waits for the current backoff, and reports whether to try again. The backoff only grows while the server stays unreachable, so a blip later on is not punished for an earlier outage.</summary>
    private async Task<bool> BackOffAndRetry(string reason, CancellationToken ct)
    {
        // Cleared before the wait, so Send defers retryable messages and drops the rest while
        // disconnected.
        _authenticated = false;
        // Queued rather than invoked, so handlers run on the main thread. It happens on every
        // failed attempt, so a long outage gives one notice per retry.
        _queue.Enqueue(() => OnDisconnected?.Invoke());
        var delay = _reconnectDelayMs;
        // Example: at 10000 this wait is 10 s and the next is 15 s. At 30000 the value stays 30000
        // because of the Min.
        _reconnectDelayMs = Math.Min(_reconnectDelayMs + ReconnectDelayStepMs, ReconnectDelayMaxMs);
        Logger.Log(LogLevel.Warn, "CelesteRanked", $"[WS] {reason}. Retrying in {delay / 1000}s...");
        try
        {
            // Cancellation during the wait is the only way this returns false.
            await Task.Delay(delay, ct);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// One connection's lifetime: connect, send the connect message, then read messages until the
    /// socket closes or the token is cancelled. Exceptions from connecting or receiving propagate
    /// to ConnectionLoop.
    /// </summary>
    private async Task ConnectAndRun(string serverUrl, string steamTicket, string modVersion, ModEntry[] loadedMods, string displayName, CancellationToken ct)
    {
        // Runs on the loop thread. Sends still chained for the old socket are skipped or fail
        // inside SendNowAsync, which catches the exception.
        _ws?.Dispose();
        _ws = new ClientWebSocket();
        // Cleared so that, if ConnectAsync throws, ConnectionLoop sees no live connection and
        // builds no drop report.
        _connectedAt = default;

        Logger.Log(LogLevel.Info, "CelesteRanked", $"[WS] Connecting to {serverUrl}...");

        await _ws.ConnectAsync(new Uri(serverUrl), ct);
        Logger.Log(LogLevel.Info, "CelesteRanked", "[WS] Connected. Sending auth");
        // Starting _lastReceivedAt at connect time keeps the silence check from counting time from
        // the previous connection.
        _connectedAt = _lastReceivedAt = DateTime.UtcNow;
        _serverAcksHeartbeats = false;
        // Runs here so the report includes the time from the drop to this reconnect.
        ReportPendingDrop();

        var linkToken = SteamLink.Token;
        // Read once, so the connect message and later error handling agree on whether a token was
        // sent.
        _sentLinkToken = linkToken != null;

        // Gets past the auth check in Send only because its type is connect; every other message
        // waits for the server's connected reply. The steam ticket identity is set only when a
        // ticket is present, and an empty display name is sent as null.
        SendConnect(
            modVersion,
            loadedMods,
            extraKeep: Restart.ExtraKeptMods.ToArray(),
            isRankedInstance: CelesteRankedModule.IsRankedInstance,
            legacyXna: Guards.RaceIntegrityGuard.LegacyXnaActive,
            knownMatchId: CelesteRankedModule.Match.MatchId,
            steamTicket: steamTicket,
            steamTicketIdentity: steamTicket != null ? "celesteranked" : null,
            linkToken: linkToken,
            displayName: string.IsNullOrEmpty(displayName) ? null : displayName);

        // Each ReceiveAsync reads at most 64 KiB. Larger messages arrive in several pieces that
        // are appended to the MemoryStream until EndOfMessage.
        var buffer = new byte[65536];
        while (_ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult result;
            bool isBinary = false;
            do
            {
                result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);

                // Any frame counts as a sign of life for the silence check.
                _lastReceivedAt = DateTime.UtcNow;

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    Logger.Log(LogLevel.Info, "CelesteRanked", $"[WS] Server closed connection: {(int?)result.CloseStatus} {result.CloseStatusDescription}");
                    // Any other close status returns normally, and ConnectionLoop backs off and
                    // reconnects.
                    if (result.CloseStatus == (WebSocketCloseStatus)ReplacedCloseCode)
                    {
                        Logger.Log(
                            LogLevel.Warn,
                            "CelesteRanked",
                            "[WS] Logged in from another client. Stopping reconnect");
                        _authenticated = false;
                        _queue.Enqueue(() => OnDisconnected?.Invoke());
                        // Stops reconnecting and heartbeats. ConnectionLoop then skips
                        // BackOffAndRetry, so the disconnect notice is queued here instead.
                        _cts?.Cancel();
                    }

                    return;
                }
                if (result.MessageType == WebSocketMessageType.Binary)
                {
                    // Set if any piece of the message is binary; all pieces of one WebSocket
                    // message share its type.
                    isBinary = true;
                }

                // Only result.Count bytes of the reused buffer are valid.
                ms.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            if (isBinary)
            {
                DispatchBinary(ms.ToArray());
            }
            else
            {
                // GetBuffer avoids a copy, but its array can be longer than the data, hence the
                // explicit length.
                Dispatch(Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length));
            }
        }
    }

    /// <summary>Sends a heartbeat every 15 seconds and aborts the socket once the server has gone silent.</summary>
    private async Task HeartbeatLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The first heartbeat goes out 15 s after Start, however recently the connection
                // opened.
                await Task.Delay(15000, ct);
                // Skipped while reconnecting. The loop keeps running across connections because it
                // watches only the Start token.
                if (!IsConnected) continue;

                // Goes through Send, which drops it unless authenticated; heartbeat is not held
                // for a reconnect.
                SendHeartbeat();

                // Silence only means a dead connection when the server is known to acknowledge heartbeats.
                var silentFor = DateTime.UtcNow - _lastReceivedAt;
                if (_serverAcksHeartbeats && silentFor > SilenceTimeout)
                {
                    Logger.Log(LogLevel.Warn, "CelesteRanked", $"[WS] Nothing from server for {silentFor.TotalSeconds:F0}s, connection dead. Reconnecting");
                    // Aborting makes the pending ReceiveAsync throw. ConnectionLoop treats that as
                    // a drop, records a report and reconnects.
                    _ws?.Abort();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // shutting down
        }
        catch (Exception e)
        {
            // After this the loop is not restarted until the next Start.
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[WS] Heartbeat loop failed: {e.Message}");
        }
    }

    /// <summary>Game-driven send. Fire-and-forget. Call from the main thread; never blocks.</summary>
    private void Send<T>(string type, T payload)
    {
        // Example: a match.death sent while the socket is open but before connected arrives is
        // deferred; a chat message in the same case is dropped.
        if (_ws?.State != WebSocketState.Open || (!_authenticated && type != "connect"))
        {
            // Only these describe current state, so resending them is never wrong. Everything else stays dropped.
            if (RetryAfterReconnect.Contains(type))
            {
                // Reads a public MatchId property by reflection. If the payload type has none, or
                // it is not a string, matchId stays null and the check below is skipped.
                string matchId = RetryRequiresMatchIdCheck.Contains(type)
                    ? typeof(T).GetProperty("MatchId")?.GetValue(payload) as string
                    : null;
                _pendingProgressSends.Enqueue(() =>
                {
                    // Also sends when IsMatchIdStillCurrent is unset, because the null-conditional
                    // call then yields null, which is not false.
                    if (matchId != null && IsMatchIdStillCurrent?.Invoke(matchId) == false)
                    {
                        Logger.Log(LogLevel.Info, "CelesteRanked", $"[WS] Dropping queued {type} for match {matchId}. No longer current match");
                        return;
                    }
                    // Dispatch replays this after setting _authenticated, so the call now reaches
                    // the socket. If the connection has dropped again, it is deferred again.
                    Send(type, payload);
                });
            }
            return;
        }

        // Serialized on the calling thread; only the socket write moves onto the send chain.
        var json = WsSerializer.Serialize(type, payload);
        var bytes = Encoding.UTF8.GetBytes(json);
        EnqueueSend(bytes, WebSocketMessageType.Text);
    }

    /// <summary>Sends gameplay snapshots for the live-ghost feature. Binary frame, prefix byte 1. Dropped when the socket is not open.</summary>
    public void SendGhostFrame(byte[] body)
    {
        // Checks only that the socket is open, not _authenticated, and ghost data is never
        // deferred for a reconnect.
        if (_ws?.State != System.Net.WebSockets.WebSocketState.Open) return;
        // One extra byte for the tag: a 10-byte body becomes an 11-byte frame with the body at
        // offsets 1 to 10.
        var frame = new byte[body.Length + 1];
        frame[0] = LiveGhost.GhostFrameCodec.PayloadTag;
        System.Buffer.BlockCopy(body, 0, frame, 1, body.Length);
        SendBinary(frame);
    }

    /// <summary>Sends discrete gameplay events for the live-ghost feature. Binary frame, prefix byte 2. Dropped when the socket is not open.</summary>
    public void SendGhostEvent(byte[] body)
    {
        // Same layout and checks as SendGhostFrame, with the event codec's tag.
        if (_ws?.State != System.Net.WebSockets.WebSocketState.Open) return;
        var frame = new byte[body.Length + 1];
        frame[0] = LiveGhost.GhostEventCodec.PayloadTag;
        System.Buffer.BlockCopy(body, 0, frame, 1, body.Length);
        SendBinary(frame);
    }

    /// <summary>Sends raw bytes as a binary WebSocket frame, for the live-ghost feature. Fire-and-forget.</summary>
    private void SendBinary(byte[] bytes)
    {
        EnqueueSend(bytes, WebSocketMessageType.Binary);
    }

    /// <summary>Chains the send after the previous one on the shared `_sendChain`, so no two sends overlap.</summary>
    private void EnqueueSend(byte[] bytes, WebSocketMessageType kind)
    {
        lock (_sendChainLock)
        {
            // Each send starts when the previous one finishes, whatever its outcome, since
            // ContinueWith runs on any completion. Unwrap makes _sendChain finish when the send
            // itself finishes, not when it starts.
            _sendChain = _sendChain.ContinueWith(_ => SendNowAsync(bytes, kind), TaskScheduler.Default).Unwrap();
        }
    }

    private async Task SendNowAsync(byte[] bytes, WebSocketMessageType kind)
    {
        try
        {
            // Copied once, because ConnectAndRun can replace _ws between the check and the send.
            var ws = _ws;
            // A frame whose turn comes after the socket closed is dropped silently. Send's
            // deferral of retryable types happened earlier and does not cover this case.
            if (ws == null || ws.State != WebSocketState.Open) return;
            // Cancelling the Start token does not interrupt a send in progress. Failures are
            // caught and logged, so the chain never faults.
            await ws.SendAsync(new ArraySegment<byte>(bytes), kind, true, CancellationToken.None);
        }
        catch (Exception e)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[WS] Send failed: {e.Message}");
        }
    }

    /// <summary>
    /// Runs on the receive loop, where it checks and strips the tag; the ghost handling itself is
    /// left for the main thread.
    /// </summary>
    private void DispatchBinary(byte[] frame)
    {
        // Frame layout: prefix byte, then payload. 1 is a ghost frame, 2 is a ghost event.
        if (frame.Length < 2) return;
        var tag = frame[0];
        // Frames shorter than two bytes, or with any other tag, are ignored without logging.
        if (tag != LiveGhost.GhostFrameCodec.PayloadTag && tag != LiveGhost.GhostEventCodec.PayloadTag) return;
        // The payload is copied out, so the queued closure does not share the caller's array.
        var payload = new byte[frame.Length - 1];
        System.Buffer.BlockCopy(frame, 1, payload, 0, payload.Length);
        _queue.Enqueue(() =>
        {
            if (tag == LiveGhost.GhostFrameCodec.PayloadTag)
            {
                LiveGhost.LiveGhosts.HandleIncomingFrame(payload);
            }
            else
            {
                LiveGhost.LiveGhosts.HandleIncomingEvent(payload);
            }
        });
    }

    /// <summary>
    /// Runs on the receive-loop thread. The auth flag, clock offset, heartbeat acknowledgement and
    /// replay of held sends happen at once; only the typed event is queued for the main thread.
    /// </summary>
    private void Dispatch(string json)
    {
        var env = WsSerializer.Deserialize(json);
        // When Deserialize gives null, the message is skipped entirely, clock offset included.
        if (env == null) return;

        if (env.Type == "heartbeat.ack")
        {
            // Any acknowledgement turns on the silence check for the rest of this connection.
            _serverAcksHeartbeats = true;
        }
        Logger.Log(LogLevel.Verbose, "CelesteRanked", $"[WS] <- {env.Type}");

        // Computed for every parsed message, including types with no handler.
        ClockOffsetMs = env.Ts - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        if (env.Type == "connected")
        {
            // Set before replaying held sends; Send checks this flag and would otherwise defer
            // them again.
            _authenticated = true;
            // A successful authentication ends the outage, so the next drop starts again from a 5
            // s wait.
            _reconnectDelayMs = ReconnectDelayMs;
            while (_pendingProgressSends.TryDequeue(out var queued))
            {
                // Runs on the receive thread in the order the sends were deferred, before the
                // connected event reaches the main thread.
                queued();
            }
            // Not awaited; the receive loop carries on at once.
            Mods.ModHashReporter.ReportAsync();
        }

        var action = GetDispatchAction(env);
        // Unknown types give null and queue nothing.
        if (action != null) _queue.Enqueue(action);
    }

    // S2C messages
    public event Action<S2C_ConnectedPayload> OnConnected;
    /// <summary>
    /// The constructor subscribes StopReconnectingIfPermaAuthFailure here, so it runs alongside any
    /// game handlers for each error.
    /// </summary>
    public event Action<S2C_ErrorPayload> OnError;
    public event Action<S2C_ChatMessagePayload> OnChatMessage;
    public event Action<S2C_ChatBlockedPayload> OnChatBlocked;
    public event Action<S2C_SeasonStatusPayload> OnSeasonStatus;
    public event Action<S2C_HeartbeatAckPayload> OnHeartbeatAck;
    public event Action<S2C_QueueJoinedPayload> OnQueueJoined;
    public event Action<S2C_QueueStatsPayload> OnQueueStats;
    public event Action<S2C_QueueLeftPayload> OnQueueLeft;
    public event Action<S2C_MatchFoundPayload> OnMatchFound;
    public event Action<S2C_MatchStartPayload> OnMatchStart;
    public event Action<S2C_OpponentProgressPayload> OnOpponentProgress;
    public event Action<S2C_OpponentFinishedPayload> OnOpponentFinished;
    public event Action<S2C_OpponentForfeitedPayload> OnOpponentForfeited;
    public event Action<S2C_OpponentDisconnectedPayload> OnOpponentDisconnected;
    public event Action<S2C_OpponentReconnectedPayload> OnOpponentReconnected;
    public event Action<S2C_DrawOfferedPayload> OnDrawOffered;
    public event Action<S2C_DrawDeclinedPayload> OnDrawDeclined;
    public event Action<S2C_SkipRoomOfferedPayload> OnSkipRoomOffered;
    public event Action<S2C_SkipRoomResolvedPayload> OnSkipRoomResolved;
    public event Action<S2C_SkipRoomRefusedPayload> OnSkipRoomRefused;
    public event Action<S2C_OpponentLeftResultsPayload> OnOpponentLeftResults;
    public event Action<S2C_MatchOverPayload> OnMatchOver;
    public event Action<S2C_MatchVoidPayload> OnMatchVoid;
    public event Action<S2C_MatchAbandonedPayload> OnMatchAbandoned;
    public event Action<S2C_ReplayUploadUrlPayload> OnReplayUploadUrl;
    public event Action<S2C_ReplayDownloadUrlPayload> OnReplayDownloadUrl;
    public event Action<S2C_MapParamsPayload> OnMapParams;
    public event Action<S2C_LeaderboardDataPayload> OnLeaderboardData;
    public event Action<S2C_ProfileDataPayload> OnProfileData;
    public event Action<S2C_PlayerMatchesDataPayload> OnPlayerMatchesData;
    public event Action<S2C_MatchDetailDataPayload> OnMatchDetailData;
    public event Action<S2C_UsernameAvailabilityPayload> OnUsernameAvailability;
    public event Action<S2C_UsernameSetPayload> OnUsernameSet;
    public event Action<S2C_AvatarLinkPayload> OnAvatarLink;
    public event Action<S2C_AchievementsUnlockedPayload> OnAchievementsUnlocked;
    public event Action<S2C_LobbyCreatedPayload> OnLobbyCreated;
    public event Action<S2C_LobbyListDataPayload> OnLobbyListData;
    public event Action<S2C_LobbyPreviewDataPayload> OnLobbyPreviewData;
    public event Action<S2C_LobbyJoinedPayload> OnLobbyJoined;
    public event Action<S2C_LobbyPlayerJoinedPayload> OnLobbyPlayerJoined;
    public event Action<S2C_LobbyPlayerLeftPayload> OnLobbyPlayerLeft;
    public event Action<S2C_LobbyPlayerBannedPayload> OnLobbyPlayerBanned;
    public event Action<S2C_LobbyGeneratingPayload> OnLobbyGenerating;
    public event Action<S2C_LobbyCountdownStartPayload> OnLobbyCountdownStart;
    public event Action<S2C_LobbySkipRoomOfferedPayload> OnLobbySkipRoomOffered;
    public event Action<S2C_LobbySkipRoomResolvedPayload> OnLobbySkipRoomResolved;
    public event Action<S2C_LobbyVoidPayload> OnLobbyVoid;
    public event Action<S2C_LobbyOpponentProgressPayload> OnLobbyOpponentProgress;
    public event Action<S2C_LobbyPlayerFinishedPayload> OnLobbyPlayerFinished;
    public event Action<S2C_LobbyFinishCountdownPayload> OnLobbyFinishCountdown;
    public event Action<S2C_LobbyMapOverPayload> OnLobbyMapOver;
    public event Action<S2C_LobbyNextMapCountdownPayload> OnLobbyNextMapCountdown;
    public event Action<S2C_LobbyRaceOverPayload> OnLobbyRaceOver;
    public event Action<S2C_LobbyReplayUploadUrlPayload> OnLobbyReplayUploadUrl;
    public event Action<S2C_LobbyReplayDownloadUrlPayload> OnLobbyReplayDownloadUrl;
    public event Action<S2C_LobbyHistoryDataPayload> OnLobbyHistoryData;
    public event Action<S2C_LobbyDetailDataPayload> OnLobbyDetailData;
    public event Action<S2C_LobbyPlayerModsDataPayload> OnLobbyPlayerModsData;
    public event Action<S2C_LobbyStandingsDataPayload> OnLobbyStandingsData;
    public event Action<S2C_LobbyMapResultsDataPayload> OnLobbyMapResultsData;

    /// <summary>
    /// Maps a wire type to a closure that deserializes the payload and raises the matching event
    /// when DrainQueue runs it. The event field is read at invoke time, so handlers added or
    /// removed before the drain are the ones that count.
    /// </summary>
    private Action GetDispatchAction(WsEnvelope env)
    {
        switch (env.Type)
        {
            case "connected": return () => OnConnected?.Invoke(WsSerializer.DeserializePayload<S2C_ConnectedPayload>(env.Payload));
            case "error": return () => OnError?.Invoke(WsSerializer.DeserializePayload<S2C_ErrorPayload>(env.Payload));
            case "chat.message": return () => OnChatMessage?.Invoke(WsSerializer.DeserializePayload<S2C_ChatMessagePayload>(env.Payload));
            case "chat.blocked": return () => OnChatBlocked?.Invoke(WsSerializer.DeserializePayload<S2C_ChatBlockedPayload>(env.Payload));
            case "season.status": return () => OnSeasonStatus?.Invoke(WsSerializer.DeserializePayload<S2C_SeasonStatusPayload>(env.Payload));
            // Dispatch has already set _serverAcksHeartbeats by the time this closure is queued.
            case "heartbeat.ack": return () => OnHeartbeatAck?.Invoke(WsSerializer.DeserializePayload<S2C_HeartbeatAckPayload>(env.Payload));
            case "queue.joined": return () => OnQueueJoined?.Invoke(WsSerializer.DeserializePayload<S2C_QueueJoinedPayload>(env.Payload));
            case "queue.stats": return () => OnQueueStats?.Invoke(WsSerializer.DeserializePayload<S2C_QueueStatsPayload>(env.Payload));
            case "queue.left": return () => OnQueueLeft?.Invoke(WsSerializer.DeserializePayload<S2C_QueueLeftPayload>(env.Payload));
            case "match.found": return () => OnMatchFound?.Invoke(WsSerializer.DeserializePayload<S2C_MatchFoundPayload>(env.Payload));
            case "match.start": return () => OnMatchStart?.Invoke(WsSerializer.DeserializePayload<S2C_MatchStartPayload>(env.Payload));
            case "match.opponent_progress": return () => OnOpponentProgress?.Invoke(WsSerializer.DeserializePayload<S2C_OpponentProgressPayload>(env.Payload));
            case "match.opponent_finished": return () => OnOpponentFinished?.Invoke(WsSerializer.DeserializePayload<S2C_OpponentFinishedPayload>(env.Payload));
            case "match.opponent_forfeited": return () => OnOpponentForfeited?.Invoke(WsSerializer.DeserializePayload<S2C_OpponentForfeitedPayload>(env.Payload));
            case "match.opponent_disconnected": return () => OnOpponentDisconnected?.Invoke(WsSerializer.DeserializePayload<S2C_OpponentDisconnectedPayload>(env.Payload));
            case "match.opponent_reconnected": return () => OnOpponentReconnected?.Invoke(WsSerializer.DeserializePayload<S2C_OpponentReconnectedPayload>(env.Payload));
            case "match.draw_offered": return () => OnDrawOffered?.Invoke(WsSerializer.DeserializePayload<S2C_DrawOfferedPayload>(env.Payload));
            case "match.draw_declined": return () => OnDrawDeclined?.Invoke(WsSerializer.DeserializePayload<S2C_DrawDeclinedPayload>(env.Payload));
            case "match.skip_room_offered": return () => OnSkipRoomOffered?.Invoke(WsSerializer.DeserializePayload<S2C_SkipRoomOfferedPayload>(env.Payload));
            case "match.skip_room_resolved": return () => OnSkipRoomResolved?.Invoke(WsSerializer.DeserializePayload<S2C_SkipRoomResolvedPayload>(env.Payload));
            case "match.skip_room_refused": return () => OnSkipRoomRefused?.Invoke(WsSerializer.DeserializePayload<S2C_SkipRoomRefusedPayload>(env.Payload));
            case "match.opponent_left_results": return () => OnOpponentLeftResults?.Invoke(WsSerializer.DeserializePayload<S2C_OpponentLeftResultsPayload>(env.Payload));
            case "match.over": return () => OnMatchOver?.Invoke(WsSerializer.DeserializePayload<S2C_MatchOverPayload>(env.Payload));
            case "match.void": return () => OnMatchVoid?.Invoke(WsSerializer.DeserializePayload<S2C_MatchVoidPayload>(env.Payload));
            case "match.abandoned": return () => OnMatchAbandoned?.Invoke(WsSerializer.DeserializePayload<S2C_MatchAbandonedPayload>(env.Payload));
            case "replay.upload_url": return () => OnReplayUploadUrl?.Invoke(WsSerializer.DeserializePayload<S2C_ReplayUploadUrlPayload>(env.Payload));
            case "replay.download_url": return () => OnReplayDownloadUrl?.Invoke(WsSerializer.DeserializePayload<S2C_ReplayDownloadUrlPayload>(env.Payload));
            case "map.params": return () => OnMapParams?.Invoke(WsSerializer.DeserializePayload<S2C_MapParamsPayload>(env.Payload));
            case "leaderboard.data": return () => OnLeaderboardData?.Invoke(WsSerializer.DeserializePayload<S2C_LeaderboardDataPayload>(env.Payload));
            case "profile.data": return () => OnProfileData?.Invoke(WsSerializer.DeserializePayload<S2C_ProfileDataPayload>(env.Payload));
            case "player.matches_data": return () => OnPlayerMatchesData?.Invoke(WsSerializer.DeserializePayload<S2C_PlayerMatchesDataPayload>(env.Payload));
            case "match.detail": return () => OnMatchDetailData?.Invoke(WsSerializer.DeserializePayload<S2C_MatchDetailDataPayload>(env.Payload));
            case "profile.username_availability": return () => OnUsernameAvailability?.Invoke(WsSerializer.DeserializePayload<S2C_UsernameAvailabilityPayload>(env.Payload));
            case "profile.username_set": return () => OnUsernameSet?.Invoke(WsSerializer.DeserializePayload<S2C_UsernameSetPayload>(env.Payload));
            case "profile.avatar_link": return () => OnAvatarLink?.Invoke(WsSerializer.DeserializePayload<S2C_AvatarLinkPayload>(env.Payload));
            case "achievement.unlocked": return () => OnAchievementsUnlocked?.Invoke(WsSerializer.DeserializePayload<S2C_AchievementsUnlockedPayload>(env.Payload));
            case "lobby.created": return () => OnLobbyCreated?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyCreatedPayload>(env.Payload));
            case "lobby.list_data": return () => OnLobbyListData?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyListDataPayload>(env.Payload));
            case "lobby.preview_data": return () => OnLobbyPreviewData?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyPreviewDataPayload>(env.Payload));
            case "lobby.joined": return () => OnLobbyJoined?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyJoinedPayload>(env.Payload));
            case "lobby.player_joined": return () => OnLobbyPlayerJoined?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyPlayerJoinedPayload>(env.Payload));
            case "lobby.player_left": return () => OnLobbyPlayerLeft?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyPlayerLeftPayload>(env.Payload));
            case "lobby.player_banned": return () => OnLobbyPlayerBanned?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyPlayerBannedPayload>(env.Payload));
            case "lobby.generating": return () => OnLobbyGenerating?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyGeneratingPayload>(env.Payload));
            case "lobby.countdown_start": return () => OnLobbyCountdownStart?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyCountdownStartPayload>(env.Payload));
            case "lobby.skip_room_offered": return () => OnLobbySkipRoomOffered?.Invoke(WsSerializer.DeserializePayload<S2C_LobbySkipRoomOfferedPayload>(env.Payload));
            case "lobby.skip_room_resolved": return () => OnLobbySkipRoomResolved?.Invoke(WsSerializer.DeserializePayload<S2C_LobbySkipRoomResolvedPayload>(env.Payload));
            case "lobby.void": return () => OnLobbyVoid?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyVoidPayload>(env.Payload));
            case "lobby.opponent_progress": return () => OnLobbyOpponentProgress?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyOpponentProgressPayload>(env.Payload));
            case "lobby.player_finished": return () => OnLobbyPlayerFinished?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyPlayerFinishedPayload>(env.Payload));
            case "lobby.finish_countdown": return () => OnLobbyFinishCountdown?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyFinishCountdownPayload>(env.Payload));
            case "lobby.map_over": return () => OnLobbyMapOver?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyMapOverPayload>(env.Payload));
            case "lobby.next_map_countdown": return () => OnLobbyNextMapCountdown?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyNextMapCountdownPayload>(env.Payload));
            case "lobby.race_over": return () => OnLobbyRaceOver?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyRaceOverPayload>(env.Payload));
            case "lobby.replay_upload_url": return () => OnLobbyReplayUploadUrl?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyReplayUploadUrlPayload>(env.Payload));
            case "lobby.replay_download_url": return () => OnLobbyReplayDownloadUrl?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyReplayDownloadUrlPayload>(env.Payload));
            case "lobby.history_data": return () => OnLobbyHistoryData?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyHistoryDataPayload>(env.Payload));
            case "lobby.detail_data": return () => OnLobbyDetailData?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyDetailDataPayload>(env.Payload));
            case "lobby.player_mods_data": return () => OnLobbyPlayerModsData?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyPlayerModsDataPayload>(env.Payload));
            case "lobby.standings_data": return () => OnLobbyStandingsData?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyStandingsDataPayload>(env.Payload));
            case "lobby.map_results_data": return () => OnLobbyMapResultsData?.Invoke(WsSerializer.DeserializePayload<S2C_LobbyMapResultsDataPayload>(env.Payload));
            // Unrecognized types end here, but they still updated the clock offset in Dispatch.
            default: return null;
        }
    }

    // C2S message sends
    public void SendConnect(string modVersion, ModEntry[] loadedMods, string[] extraKeep, bool isRankedInstance, bool legacyXna, string knownMatchId, string steamTicket = null, string steamTicketIdentity = null, string linkToken = null, string displayName = null) => Send("connect", new C2S_ConnectPayload(modVersion, loadedMods, extraKeep, isRankedInstance, legacyXna, knownMatchId, steamTicket, steamTicketIdentity, linkToken, displayName));
    public void SendModHashes(ModHash[] hashes) => Send("mods.hashes", new C2S_ModHashesPayload(hashes));
    public void SendHeartbeat() => Send("heartbeat", new C2S_HeartbeatPayload());
    /// <summary>
    /// Both chat helpers call this, passing null for whichever of matchId and lobbyId does not
    /// apply.
    /// </summary>
    public void SendChatSend(string matchId, string text, string lobbyId) => Send("chat.message", new C2S_ChatSendPayload(matchId, text, lobbyId));
    public void SendRoomSuggest(string matchId, string room, string text, string lobbyId, string mapCode, string seed) => Send("room.suggest", new C2S_RoomSuggestPayload(matchId, room, text, lobbyId, mapCode, seed));
    /// <summary>
    /// queue.join is not in RetryAfterReconnect, so a join sent while disconnected is lost.
    /// </summary>
    public void SendQueueJoin(long elo) => Send("queue.join", new C2S_QueueJoinPayload(elo));
    public void SendQueueLeave() => Send("queue.leave", new EmptyPayload());
    public void SendQueueTier(string tier, string subTier = null) => Send("queue.tier", new C2S_QueueTierPayload(tier, subTier));
    public void SendQueueStatsRequest() => Send("queue.stats_request", new C2S_QueueStatsRequestPayload());
    public void SendMatchAbandon(string matchId) => Send("match.abandon", new C2S_MatchAbandonPayload(matchId));
    public void SendMatchAck(string matchId, string reportedMapCode) => Send("match.ack", new C2S_MatchAckPayload(matchId, reportedMapCode));
    public void SendMatchReady(string matchId, string[] rooms = null) => Send("match.ready", new C2S_MatchReadyPayload(matchId, rooms));
    /// <summary>
    /// match.room_complete, match.death and match.strawberry are held while disconnected and sent
    /// after the next connected message, without a match check.
    /// </summary>
    public void SendRoomComplete(string matchId, int roomIndex, int totalRooms, long roomTimeMs, string completedRoom = null) => Send("match.room_complete", new C2S_RoomCompletePayload(matchId, roomIndex, totalRooms, roomTimeMs, completedRoom));
    public void SendDeath(string matchId, int totalDeaths) => Send("match.death", new C2S_DeathPayload(matchId, totalDeaths));
    public void SendStrawberry(string matchId, int totalStrawberries) => Send("match.strawberry", new C2S_StrawberryPayload(matchId, totalStrawberries));
    public void SendDrawOffer(string matchId) => Send("match.draw_offer", new C2S_DrawOfferPayload(matchId));
    public void SendDrawResponse(string matchId, bool accept) => Send("match.draw_response", new C2S_DrawResponsePayload(matchId, accept));
    public void SendSkipRoomRequest(string matchId, int roomIndex, string roomName) => Send("match.skip_room_request", new C2S_SkipRoomRequestPayload(matchId, roomIndex, roomName));
    public void SendSkipRoomResponse(string matchId, bool accept) => Send("match.skip_room_response", new C2S_SkipRoomResponsePayload(matchId, accept));
    public void SendSkipRoomCancel(string matchId) => Send("match.skip_room_cancel", new C2S_SkipRoomCancelPayload(matchId));
    public void SendLeaveResults(string matchId) => Send("match.leave_results", new C2S_LeaveResultsPayload(matchId));
    /// <summary>
    /// match.result and match.forfeit are held too, but are dropped at replay if
    /// IsMatchIdStillCurrent reports that matchId is no longer current.
    /// </summary>
    public void SendMatchResult(string matchId, long timeMs, string reportedMapCode, int deaths, int strawberries, int rooms, string completedRoom = null, long? wallTimeMs = null) => Send("match.result", new C2S_MatchResultPayload(matchId, timeMs, reportedMapCode, deaths, strawberries, rooms, completedRoom, wallTimeMs));
    public void SendMatchForfeit(string matchId, string reportedMapCode) => Send("match.forfeit", new C2S_MatchForfeitPayload(matchId, reportedMapCode));
    public void SendReplayUploaded(string matchId, string replayId) => Send("match.replay_uploaded", new C2S_ReplayUploadedPayload(matchId, replayId));
    public void SendReplayUploadRequest(string matchId, string format, int sizeBytes) => Send("replay.upload_request", new C2S_ReplayUploadRequestPayload(matchId, format, sizeBytes));
    public void SendReplayDownloadRequest(string matchId, string playerId) => Send("replay.download_request", new C2S_ReplayDownloadRequestPayload(matchId, playerId));
    public void SendMapLookup(string code) => Send("map.lookup", new C2S_MapLookupPayload(code));
    public void SendMapBlueprint(string matchId, string blueprint, string lobbyId = null, int? mapIndex = null) => Send("map.blueprint", new C2S_MapBlueprintPayload(matchId, blueprint, lobbyId, mapIndex));
    public void SendLeaderboardRequest(int? page = null, string tier = null, string search = null) => Send("leaderboard.request", new C2S_LeaderboardRequestPayload(page, tier, search));
    public void SendProfileRequest(string playerId = null, string username = null) => Send("profile.request", new C2S_ProfileRequestPayload(playerId, username));
    public void SendSetUsername(string username) => Send("profile.set_username", new C2S_SetUsernamePayload(username));
    public void SendSetPronouns(string pronouns) => Send("profile.set_pronouns", new C2S_SetPronounsPayload(pronouns));
    public void SendAvatarLinkRequest() => Send("profile.avatar_link_request", new C2S_AvatarLinkRequestPayload());
    public void SendSetCountry(string country) => Send("profile.set_country", new C2S_SetCountryPayload(country));
    public void SendSetMapPool(string[] excluded) => Send("profile.set_map_pool", new C2S_SetMapPoolPayload(excluded));
    public void SendUsernameCheck(string username) => Send("profile.username_check", new C2S_UsernameCheckPayload(username));
    public void SendMatchDetailRequest(string matchId) => Send("match.detail_request", new C2S_MatchDetailRequestPayload(matchId));
    public void SendPlayerMatchesRequest(string playerId, int? page = null) => Send("player.matches_request", new C2S_PlayerMatchesRequestPayload(playerId, page));
    public void SendPlayerReport(string playerId, string reason) => Send("player.report", new C2S_PlayerReportPayload(playerId, reason));
    public void SendAchievementFlag(string flag) => Send("achievement.flag", new C2S_AchievementFlagPayload(flag));
    public void SendAchievementTime(string achievement, long timeMs) => Send("achievement.time", new C2S_AchievementTimePayload(achievement, timeMs));
    public void SendLobbyCreate(string mapSource, LobbyMapSettings mapSettings, ModEntry[] requiredMods, string finishType, long? finishTimeoutSeconds, bool replaysEnabled, int maxPlayers, string raceType, string visibility) => Send("lobby.create", new C2S_LobbyCreatePayload(mapSource, mapSettings, requiredMods, finishType, finishTimeoutSeconds, replaysEnabled, maxPlayers, raceType, visibility));
    public void SendLobbyListRequest() => Send("lobby.list_request", new EmptyPayload());
    public void SendLobbyJoin(string code) => Send("lobby.join", new C2S_LobbyJoinPayload(code));
    public void SendLobbyLeave() => Send("lobby.leave", new EmptyPayload());
    public void SendLobbyBan(string playerId) => Send("lobby.ban", new C2S_LobbyBanPayload(playerId));
    public void SendLobbyStart() => Send("lobby.start", new EmptyPayload());
    public void SendLobbyMapReady(string lobbyId, string[] rooms) => Send("lobby.map_ready", new C2S_LobbyMapReadyPayload(lobbyId, rooms));
    public void SendLobbyControl(string lobbyId, int offsetMs) => Send("lobby.control", new C2S_LobbyControlPayload(lobbyId, offsetMs));
    public void SendLobbyStartNextMap(string lobbyId) => Send("lobby.start_next_map", new C2S_LobbyStartNextMapPayload(lobbyId));
    public void SendLobbySkipMap(string lobbyId) => Send("lobby.skip_map", new C2S_LobbySkipMapPayload(lobbyId));
    public void SendLobbySkipRoom(string lobbyId, string roomName) => Send("lobby.skip_room", new C2S_LobbySkipRoomPayload(lobbyId, roomName));
    public void SendLobbySkipRoomResponse(string lobbyId, bool accept) => Send("lobby.skip_room_response", new C2S_LobbySkipRoomResponsePayload(lobbyId, accept));
    public void SendLobbySkipRoomCancel(string lobbyId) => Send("lobby.skip_room_cancel", new C2S_LobbySkipRoomCancelPayload(lobbyId));
    public void SendLobbyRoomComplete(string lobbyId, string roomName, int roomIndex, int totalRooms, long roomTimeMs, string completedRoom = null) => Send("lobby.room_complete", new C2S_LobbyRoomCompletePayload(lobbyId, roomName, roomIndex, totalRooms, roomTimeMs, completedRoom));
    /// <summary>
    /// Lobby progress types such as lobby.death are not in RetryAfterReconnect, so they are dropped
    /// while disconnected.
    /// </summary>
    public void SendLobbyDeath(string lobbyId, int totalDeaths) => Send("lobby.death", new C2S_LobbyDeathPayload(lobbyId, totalDeaths));
    public void SendLobbyStrawberry(string lobbyId, int totalStrawberries) => Send("lobby.strawberry", new C2S_LobbyStrawberryPayload(lobbyId, totalStrawberries));
    /// <summary>
    /// lobby.finish is likewise not held for a reconnect.
    /// </summary>
    public void SendLobbyFinish(string lobbyId, long timeMs, long? wallTimeMs = null) => Send("lobby.finish", new C2S_LobbyFinishPayload(lobbyId, timeMs, wallTimeMs));
    public void SendLobbyReplayUploadRequest(string lobbyId, int mapIndex, string format, int sizeBytes) => Send("lobby.replay_upload_request", new C2S_LobbyReplayUploadRequestPayload(lobbyId, mapIndex, format, sizeBytes));
    public void SendLobbyReplayUploaded(string lobbyId, int mapIndex, string replayId) => Send("lobby.replay_uploaded", new C2S_LobbyReplayUploadedPayload(lobbyId, mapIndex, replayId));
    public void SendLobbyReplayDownloadRequest(string lobbyId, int mapIndex, string playerId) => Send("lobby.replay_download_request", new C2S_LobbyReplayDownloadRequestPayload(lobbyId, mapIndex, playerId));
    public void SendLobbyPreviewRequest(string lobbyId) => Send("lobby.preview_request", new C2S_LobbyPreviewRequestPayload(lobbyId));
    public void SendLobbyHistoryRequest(string playerId, int? page = null) => Send("lobby.history_request", new C2S_LobbyHistoryRequestPayload(playerId, page));
    public void SendLobbyDetailRequest(string lobbyId) => Send("lobby.detail_request", new C2S_LobbyDetailRequestPayload(lobbyId));
    public void SendLobbyPlayerModsRequest(string lobbyId, string playerId) => Send("lobby.player_mods_request", new C2S_LobbyPlayerModsRequestPayload(lobbyId, playerId));
    public void SendLobbyStandingsRequest(string lobbyId) => Send("lobby.standings_request", new C2S_LobbyStandingsRequestPayload(lobbyId));
    /// <summary>
    /// Like every request here, it is dropped if sent before authentication. The reply arrives as
    /// lobby.map_results_data and raises OnLobbyMapResultsData.
    /// </summary>
    public void SendLobbyMapResultsRequest(string lobbyId, int mapIndex) => Send("lobby.map_results_request", new C2S_LobbyMapResultsRequestPayload(lobbyId, mapIndex));
}
