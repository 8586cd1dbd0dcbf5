// Stand-in for the match server: host, HTTP endpoints and the WebSocket at /ws (run: dotnet run -- --urls http://127.0.0.1:PORT).
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Celeste.Mod.CelesteRanked.Net;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
if (builder.Configuration["urls"] == null)
    builder.WebHost.UseUrls("http://127.0.0.1:" + (Environment.GetEnvironmentVariable("PORT") ?? "5080"));
var app = builder.Build();
app.UseWebSockets();

static string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";
static IResult Data(object data) => Results.Json(new { data });

app.Map("/ws", async ctx =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    await new Conn(await ctx.WebSockets.AcceptWebSocketAsync(), Base(ctx.Request), app.Configuration).Run();
});

// Account link: /link/start gives a code and a page of this server; opening the page completes the link.
app.MapPost("/link/start", (HttpRequest r) =>
{
    lock (Server.Gate) { var (code, secret) = Server.StartLink(); return Data(new { code, url = $"{Base(r)}/link/{code}", pollSecret = secret }); }
});
app.MapGet("/link/{code}", (string code) =>
{
    lock (Server.Gate) return Server.CompleteLink(code) is { } p ? Results.Text($"Linked as {p.Username}. You can go back to the game.") : Results.NotFound("Unknown or used link code");
});
app.MapGet("/link/status/{code}", (string code, string secret) =>
{
    lock (Server.Gate) { var (status, token) = Server.LinkStatus(code, secret); return Data(new { status, token }); }
});

// The mod whitelist, title text, helper mods and approved skins come from configuration, e.g. --modWhitelist:0:name=X
// --modWhitelist:0:minVersion=2.0.0 --modWhitelist:0:required=true --titleTextThing:enabled=true --titleTextThing:text=Hi
// --helperMods:0=Y --approvedSkins:0=Z
app.MapGet("/config", () => Data(new { titleTextThing = new { enabled = app.Configuration["titleTextThing:enabled"] == "true", text = app.Configuration["titleTextThing:text"] ?? "" },
    modWhitelist = app.Configuration.GetSection("modWhitelist").GetChildren()
    .Select(e => new { name = e["name"], minVersion = e["minVersion"], required = e["required"] == "true" }) }));
app.MapGet("/mod-whitelist", () => Data(app.Configuration.GetSection("modWhitelist").GetChildren().Select(e => e["name"])));
app.MapGet("/mods/helpers", () => Data(app.Configuration.GetSection("helperMods").GetChildren().Select(e => e.Value)));
app.MapGet("/mods/approved-skins", () => Data(app.Configuration.GetSection("approvedSkins").GetChildren().Select(e => new { name = e.Value })));
app.MapPost("/mod/crash-report", async (HttpRequest r) =>
{
    Server.Log("crash report: " + await new StreamReader(r.Body).ReadToEndAsync());
    return Results.Ok();
});

// Blobs: replays (URLs handed out over the socket) and avatar frames (PUT on the avatar link, GET by hash).
app.MapPut("/replays/{id}", async (string id, HttpRequest r) =>
{
    var ms = new MemoryStream();
    await r.Body.CopyToAsync(ms);
    lock (Server.Gate) return Server.PutReplay(id, ms.ToArray()) ? Results.Ok() : Results.NotFound();
});
app.MapGet("/replays/{id}", (string id) =>
{
    lock (Server.Gate) return Server.Replays.GetValueOrDefault(id) is { } b ? Results.Bytes(b, "application/octet-stream") : Results.NotFound();
});
app.MapPut("/avatar/{token}", async (string token, HttpRequest r) =>
{
    var ms = new MemoryStream();
    await r.Body.CopyToAsync(ms);
    lock (Server.Gate) return Server.PutAvatar(token, ms.ToArray()) ? Results.Ok() : Results.NotFound();
});
app.MapGet("/avatars/{file}", (string file) =>
{
    lock (Server.Gate) return Server.Avatars.GetValueOrDefault(Path.GetFileNameWithoutExtension(file)) is { } b ? Results.Bytes(b, "image/png") : Results.NotFound();
});

app.Run();

/// <summary>One WebSocket: reads frames into Server (under its lock), writes queued frames in order.</summary>
sealed class Conn(WebSocket ws, string baseUrl, IConfiguration config)
{
    public readonly string Base = baseUrl;
    public readonly IConfiguration Config = config;
    public Player Player;
    private readonly Channel<(byte[] Data, WebSocketMessageType Kind)> _out = Channel.CreateUnbounded<(byte[], WebSocketMessageType)>();

    public void Send<T>(string type, T payload) => _out.Writer.TryWrite((Encoding.UTF8.GetBytes(WsSerializer.Serialize(type, payload)), WebSocketMessageType.Text));
    public void SendBinary(byte[] frame) => _out.Writer.TryWrite((frame, WebSocketMessageType.Binary));
    /// <summary>Closes with 4001: this login was replaced by another client.</summary>
    public void Replace() => _out.Writer.TryWrite((null, WebSocketMessageType.Close));

    public async Task Run()
    {
        var writer = Write();
        try { await Read(); } catch (Exception e) { Server.Log("socket: " + e.Message); }
        lock (Server.Gate) Server.Disconnected(this);
        _out.Writer.TryComplete();
        try
        {
            await writer;
            if (ws.State == WebSocketState.CloseReceived) await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
        }
        catch (Exception) { }
    }

    private async Task Read()
    {
        var buffer = new byte[65536];
        while (ws.State == WebSocketState.Open)
        {
            using var ms = new MemoryStream();
            ValueWebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buffer.AsMemory(), default);
                if (r.MessageType == WebSocketMessageType.Close) return;
                ms.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);
            lock (Server.Gate)
            {
                if (r.MessageType == WebSocketMessageType.Binary) Server.Relay(this, ms.ToArray());
                else Server.Handle(this, Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length));
            }
        }
    }

    private async Task Write()
    {
        await foreach (var (data, kind) in _out.Reader.ReadAllAsync())
        {
            if (kind == WebSocketMessageType.Close)
            {
                await ws.CloseOutputAsync((WebSocketCloseStatus)4001, "Logged in from another client", default);
                return;
            }
            await ws.SendAsync(data, kind, true, default);
        }
    }
}
