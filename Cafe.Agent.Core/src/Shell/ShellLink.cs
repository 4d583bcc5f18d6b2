using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Cafe.Agent.Core.Connection;

namespace Cafe.Agent.Core.Shell;

/// <summary>
/// Shell side of the pipe: keeps connected to the service's <see cref="ShellHub"/>, raises an
/// event for each line it hears and sends the shell's lines. Events are raised on the pipe's
/// reader, not on the UI thread.
/// </summary>
public sealed class ShellLink(ILogger<ShellLink> logger, string pipeName, PipeServerTrust? trust)
{
    private static readonly UTF8Encoding Utf8 = new(false);
    private static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(1);

    private readonly SemaphoreSlim writing = new(1, 1);
    private StreamWriter? writer;
    // Re-sent on each connect, so a restarted service knows at once that this shell is alive.
    private (bool locked, bool shown)? lastAlive;

    public event Action<AgentStatus>? StatusChanged;
    public event Action<SessionInfo>? SessionChanged;
    public event Action<ScreenInfo>? ScreenChanged;
    public event Action<NoticeInfo>? NoticeReceived;
    public event Action? CloseAppsRequested;
    /// <summary>A chat line or an offline answer, for the page as it is.</summary>
    public event Action<string>? ChatReceived;
    /// <summary>Any other line: client state (<c>games</c>, <c>cafe_info</c>, <c>quick_links</c>, <c>ui_bundle</c>) by type.</summary>
    public event Action<string, string>? StateReceived;

    /// <summary>Connects, serves the connection, and connects again after a loss, until <paramref name="ct"/> is cancelled.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    await pipe.ConnectAsync(ct);
                    if (trust is null || (OperatingSystem.IsWindows() && trust.Allows(pipe)))
                        await ServeAsync(pipe, ct);
                    else logger.LogWarning("Pipe {Name} is not served by the agent; not using it", pipeName);
                }
                catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
                {
                    logger.LogDebug("Shell pipe {Name}: {Message}", pipeName, ex.Message);
                }
                finally
                {
                    await writing.WaitAsync(CancellationToken.None);
                    writer = null;
                    writing.Release();
                    await pipe.DisposeAsync();
                }
                await Task.Delay(RetryAfter, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>Sends one line to the service; false when not connected or the write fails.</summary>
    public async Task<bool> SendAsync(string line)
    {
        await writing.WaitAsync();
        try
        {
            if (writer is null) return false;
            await writer.WriteLineAsync(line);
            await writer.FlushAsync();
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            return false;
        }
        finally
        {
            writing.Release();
        }
    }

    /// <summary>An event for the workstation diagnostics; true once it reached the service.</summary>
    public Task<bool> SendDiagAsync(string kind, string level, string message) =>
        SendAsync(ShellProtocol.DiagLine(kind, level, message));

    /// <summary>Tells the service this process is alive, whether it is locked and whether it is shown.</summary>
    public Task SendAliveAsync(bool locked, bool shown)
    {
        lastAlive = (locked, shown);
        return SendAsync(ShellProtocol.AliveLine(Environment.ProcessId, locked, shown));
    }

    private async Task ServeAsync(NamedPipeClientStream pipe, CancellationToken ct)
    {
        await writing.WaitAsync(ct);
        writer = new StreamWriter(pipe, Utf8, 4096, leaveOpen: true);
        writing.Release();
        logger.LogInformation("Connected to the agent on {Name}", pipeName);
        if (lastAlive is var (locked, shown)) await SendAliveAsync(locked, shown);

        using var reader = new StreamReader(pipe, Utf8, false, 4096, leaveOpen: true);
        while (await reader.ReadLineAsync(ct) is { } line)
            if (AgentMessage.TryParse(line) is { } message) Heard(message, line);
        logger.LogInformation("Agent closed the pipe");
    }

    private void Heard(AgentMessage message, string line)
    {
        try
        {
            switch (message.Type)
            {
            case ShellProtocol.Status: Raise(StatusChanged, message.Payload); break;
            case SessionCommandHandler.Session: Raise(SessionChanged, message.Payload); break;
            case ScreenCommandHandler.Screen: Raise(ScreenChanged, message.Payload); break;
            case ScreenCommandHandler.Notice: Raise(NoticeReceived, message.Payload); break;
            case ScreenCommandHandler.CloseApps: CloseAppsRequested?.Invoke(); break;
            case ChatRelay.Chat or ChatRelay.OfflineType: ChatReceived?.Invoke(line); break;
            default: StateReceived?.Invoke(message.Type, line); break;
            }
        }
        catch (JsonException ex)
        {
            // One malformed line is dropped; the connection stays.
            logger.LogWarning("Malformed {Type} line: {Message}", message.Type, ex.Message);
        }
    }

    private static void Raise<T>(Action<T>? handler, JsonElement payload) where T : class
    {
        if (JsonSerializer.Deserialize<T>(payload, ShellProtocol.Json) is { } value) handler?.Invoke(value);
    }
}
