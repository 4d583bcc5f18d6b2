using System.Net.WebSockets;
using System.Text;

namespace Cafe.Agent.Core.Connection;

/// <summary>
/// The agent's one connection to the control plane: fetch a token, open the WebSocket, hand every
/// message to the dispatcher, and after any loss wait (growing back-off) and start over with a
/// fresh token. Each message is one text message holding one <see cref="AgentMessage"/> line; the
/// control plane speaks first (its greeting), the agent only answers and reports.
/// </summary>
public sealed class AgentClient(
    AgentOptions options,
    AgentTokenClient tokens,
    WebSocketConnector connect,
    CommandDispatcher dispatcher,
    ILogger<AgentClient> logger)
{
    private static readonly TimeSpan FirstRetry = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaxRetry = TimeSpan.FromSeconds(60);

    // One send at a time: WebSocket allows a single outstanding send, and several workers send.
    private readonly SemaphoreSlim sending = new(1, 1);
    private volatile WebSocket? socket;

    /// <summary>Raised with Connected = true once the socket is open, and false once it is lost.</summary>
    public event Action<AgentStatus>? StatusChanged;

    /// <summary>Whether the socket is open now (the health report is sent only then).</summary>
    public bool Connected => socket?.State == WebSocketState.Open;

    /// <summary>Connects and reconnects until <paramref name="ct"/> is cancelled; never throws otherwise.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        TimeSpan wait = FirstRetry;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A connection that was up starts the back-off over, so a CP restart is followed
                // quickly, while a CP that stays away is asked less and less often.
                if (await ConnectOnceAsync(ct)) wait = FirstRetry;
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception e)
            {
                logger.LogWarning("Control plane unreachable: {Message}", e.Message);
            }

            try { await Task.Delay(wait, ct); }
            catch (OperationCanceledException) { return; }
            wait = TimeSpan.FromTicks(Math.Min(wait.Ticks * 2, MaxRetry.Ticks));
        }
    }

    /// <summary>False when not connected or when the send fails; the caller decides what then.</summary>
    public async Task<bool> SendAsync(AgentMessage message)
    {
        WebSocket? current = socket;
        if (current is null) return false;
        byte[] line = Encoding.UTF8.GetBytes(message.ToLine());
        await sending.WaitAsync();
        try
        {
            await current.SendAsync(line, WebSocketMessageType.Text, true, CancellationToken.None);
            return true;
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            logger.LogDebug("Send of {Type} failed: {Message}", message.Type, e.Message);
            return false;
        }
        finally
        {
            sending.Release();
        }
    }

    /// <summary>The base address with a trailing slash, so relative endpoints append to its path.</summary>
    internal static Uri Server(string serverUrl) => new(serverUrl.TrimEnd('/') + "/");

    /// <summary>One token, one connection, read until it ends; true when the socket was open.</summary>
    private async Task<bool> ConnectOnceAsync(CancellationToken ct)
    {
        string? token = await tokens.TokenAsync(ct);
        if (token is null) return false;

        Uri server = Server(options.ServerUrl);
        Uri uri = new UriBuilder(new Uri(server, "api/agent/ws"))
        {
            Scheme = server.Scheme == Uri.UriSchemeHttps ? Uri.UriSchemeWss : Uri.UriSchemeWs,
        }.Uri;
        using WebSocket ws = await connect(uri, token, ct);
        try
        {
            socket = ws;
            logger.LogInformation("Connected to control plane {Uri}", uri);
            StatusChanged?.Invoke(new AgentStatus(true));
            await ReadAsync(ws, ct);
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            logger.LogWarning("Control plane connection lost: {Message}", e.Message);
        }
        finally
        {
            socket = null;
            StatusChanged?.Invoke(new AgentStatus(false));
        }

        return true;
    }

    private async Task ReadAsync(WebSocket ws, CancellationToken ct)
    {
        byte[] buffer = new byte[16 * 1024];
        using MemoryStream message = new();
        while (true)
        {
            ValueWebSocketReceiveResult frame = await ws.ReceiveAsync(buffer.AsMemory(), ct);
            if (frame.MessageType == WebSocketMessageType.Close)
            {
                logger.LogInformation("Control plane closed the connection ({Status})", ws.CloseStatus);
                // Answer the close so the control plane's close handshake completes.
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
                return;
            }

            // A message may come in several frames; only the whole of it is one line.
            message.Write(buffer, 0, frame.Count);
            if (!frame.EndOfMessage) continue;
            if (frame.MessageType == WebSocketMessageType.Text)
            {
                string line = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                if (AgentMessage.TryParse(line) is { } command)
                    await dispatcher.DispatchAsync(command, ct);
                else
                    logger.LogWarning("Ignored a control-plane message that is not a typed JSON object");
            }

            message.SetLength(0);
        }
    }
}
