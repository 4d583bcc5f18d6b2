// A stand-in for the café's control plane, for running the agent here. It issues a random bearer
// token for its configured agent key (AgentKey) and refuses any other key, accepts the agent's
// WebSocket only with the last token it issued, greets the agent, then sends it every JSON line
// typed on stdin (or appended to the file the Input setting names), and prints every message the
// agent sends, one line each. It computes nothing else.
//
//   dotnet run --project stubs/ControlPlane -- --urls http://127.0.0.1:5080 [--AgentKey=dev-key] [--Input=cp.in]

using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string agentKey = app.Configuration["AgentKey"] is { Length: > 0 } key
    ? key
    : throw new InvalidOperationException("Set AgentKey (appsettings.json or --AgentKey=...)");

string? token = null;
WebSocket? agent = null;
var sending = new SemaphoreSlim(1, 1);

app.UseWebSockets();

app.MapPost("/api/agent/token", (TokenRequest request) =>
{
    if (request.AgentKey != agentKey)
    {
        Note($"refused key from {request.PcName} ({request.MacAddress})");
        return Results.Unauthorized();
    }

    token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    Note($"token issued to {request.PcName} ({request.MacAddress})");
    return Results.Ok(new { token });
});

app.Map("/api/agent/ws", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }

    if (token is null || context.Request.Headers.Authorization != "Bearer " + token)
    {
        Note("WebSocket refused: wrong or missing bearer token");
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
    // The control plane speaks first. Only then is this the agent that lines go to: the newest
    // connection, since an older one is a connection the agent already gave up.
    await SendAsync(socket, """{"type":"welcome","payload":{}}""");
    agent = socket;
    Note("agent connected");
    using var stop = CancellationTokenSource.CreateLinkedTokenSource(
        context.RequestAborted, app.Lifetime.ApplicationStopping);
    try
    {
        await PrintAsync(socket, stop.Token);
    }
    catch (Exception e) when (e is WebSocketException or OperationCanceledException)
    {
        Note($"agent connection ended: {e.Message}");
    }
    finally
    {
        Interlocked.CompareExchange(ref agent, null, socket);
    }
});

string? input = app.Configuration["Input"];
_ = Task.Run(() => ForwardAsync(input));
app.Run();

// What the agent sends goes to stdout, one line each; the stand-in's own notes go to stderr.
static void Note(string text) => Console.Error.WriteLine($"[cp] {text}");

async Task SendAsync(WebSocket socket, string line)
{
    await sending.WaitAsync();
    try { await socket.SendAsync(Encoding.UTF8.GetBytes(line), WebSocketMessageType.Text, true, CancellationToken.None); }
    finally { sending.Release(); }
}

static async Task PrintAsync(WebSocket socket, CancellationToken ct)
{
    var buffer = new byte[16 * 1024];
    using var message = new MemoryStream();
    while (true)
    {
        var frame = await socket.ReceiveAsync(buffer.AsMemory(), ct);
        if (frame.MessageType == WebSocketMessageType.Close)
        {
            Note($"agent closed the connection ({socket.CloseStatus})");
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
            return;
        }

        message.Write(buffer, 0, frame.Count);
        if (!frame.EndOfMessage) continue;
        Console.WriteLine(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
        message.SetLength(0);
    }
}

// Lines typed on stdin (ends at end of input) or appended to the Input file (followed while the
// stand-in runs). Each waits for a connected agent, so a line given early is not lost.
async Task ForwardAsync(string? path)
{
    using TextReader reader = path is null
        ? Console.In
        : new StreamReader(new FileStream(path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
    while (true)
    {
        string? line = await reader.ReadLineAsync();
        if (line is null)
        {
            if (path is null) return;
            await Task.Delay(200);
            continue;
        }

        if (string.IsNullOrWhiteSpace(line)) continue;
        try { JsonDocument.Parse(line).Dispose(); }
        catch (JsonException) { Note("not JSON, not sent: " + line); continue; }

        WebSocket? target;
        while ((target = agent) is null) await Task.Delay(200);
        try { await SendAsync(target, line); }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            Note($"not sent ({e.Message}): {line}");
        }
    }
}

record TokenRequest(string? AgentKey, string? PcName, string? MacAddress);
