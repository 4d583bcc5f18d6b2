using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Cafe.Agent.Core.Connection;

namespace Cafe.Agent.Core.Shell;

/// <summary>The last <c>alive</c> report heard from a shell.</summary>
public sealed record ShellAlive(bool Locked, bool Shown);

/// <summary>
/// Service side of the shell pipe. Every connected shell gets each published line; a shell that
/// connects later first gets the latest status, session, screen and cached state. What the shells
/// send comes out of <see cref="Upstream"/>, except their <c>alive</c> reports, which are kept here.
/// </summary>
public sealed class ShellHub(ILogger<ShellHub> logger, string pipeName)
{
    private static readonly UTF8Encoding Utf8 = new(false);
    // A shell counts as alive for a few missed reports, so one slow tick does not look like a dead shell.
    private static readonly TimeSpan AliveFor = ShellProtocol.AliveEvery * 3;

    private readonly Lock gate = new();
    private readonly List<Channel<string>> shells = [];
    private readonly Dictionary<string, string> state = [];
    private readonly Dictionary<int, DateTimeOffset> alive = [];
    // Until the control plane's first word the shells learn only that it is not connected.
    private AgentStatus status = new(false);
    private SessionInfo? session;
    private long sessionAt;
    private ScreenInfo? screen;
    private ShellAlive? lastAlive;

    /// <summary>What the shells send (chat, power requests, diagnostics, UI reports), except <c>alive</c>.</summary>
    public event Action<AgentMessage>? Upstream;

    /// <summary>The session last published, or <see cref="SessionInfo.None"/>.</summary>
    public SessionInfo CurrentSession { get { using var _ = gate.EnterScope(); return session ?? SessionInfo.None; } }

    /// <summary>The last <c>alive</c> report heard from any shell.</summary>
    public ShellAlive? LastAlive { get { using var _ = gate.EnterScope(); return lastAlive; } }

    /// <summary>The shell processes that reported alive within the last few <see cref="ShellProtocol.AliveEvery"/>.</summary>
    public IReadOnlyCollection<int> AlivePids()
    {
        var now = DateTimeOffset.UtcNow;
        using var _ = gate.EnterScope();
        return alive.Where(a => now - a.Value <= AliveFor).Select(a => a.Key).ToArray();
    }

    public void Publish(AgentStatus value)
    {
        using var _ = gate.EnterScope();
        status = value;
        Send(ShellProtocol.StatusLine(value));
    }

    public void Publish(SessionInfo value)
    {
        using var _ = gate.EnterScope();
        SetSession(value);
    }

    public void Publish(ScreenInfo value)
    {
        using var _ = gate.EnterScope();
        screen = value;
        Send(ShellProtocol.ScreenLine(value));
    }

    /// <summary>A notice is shown once, so it is not kept for shells that connect later.</summary>
    public void Publish(NoticeInfo notice)
    {
        using var _ = gate.EnterScope();
        Send(ShellProtocol.NoticeLine(notice));
    }

    public void PublishCloseApps()
    {
        using var _ = gate.EnterScope();
        Send(ShellProtocol.CloseAppsLine());
    }

    /// <summary>A chat line (or an offline answer) for the shells; not kept.</summary>
    public void Relay(AgentMessage message)
    {
        using var _ = gate.EnterScope();
        Send(message.ToLine());
    }

    /// <summary>Sends a state line and keeps the last one of its type for shells that connect later.</summary>
    public void PublishState(AgentMessage message)
    {
        var line = message.ToLine();
        using var _ = gate.EnterScope();
        state[message.Type] = line;
        Send(line);
    }

    /// <summary>Stops handing a state type to shells that connect later.</summary>
    public void ForgetState(string type)
    {
        using var _ = gate.EnterScope();
        state.Remove(type);
    }

    /// <summary>Accepts shells until <paramref name="ct"/> is cancelled, each served on its own.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        logger.LogInformation("Shell pipe {Name} listening", pipeName);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                NamedPipeServerStream pipe;
                try
                {
                    pipe = OperatingSystem.IsWindows() ? CreateSecured() : Create();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Another process holding the name must not end the service; try again shortly.
                    logger.LogWarning("Cannot open shell pipe {Name}: {Message}", pipeName, ex.Message);
                    await Task.Delay(TimeSpan.FromSeconds(5), ct);
                    continue;
                }
                try
                {
                    await pipe.WaitForConnectionAsync(ct);
                }
                catch (IOException ex)
                {
                    // A client that hung up before it was taken (Windows: ERROR_NO_DATA) costs only
                    // this instance; anyone may connect, so it must not end the service.
                    await pipe.DisposeAsync();
                    logger.LogDebug("Shell pipe {Name}: {Message}", pipeName, ex.Message);
                    continue;
                }
                catch
                {
                    await pipe.DisposeAsync();
                    throw;
                }
                _ = ServeAsync(pipe, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>
    /// Publishes <see cref="SessionInfo.Expired"/> when the current session's time plus
    /// <paramref name="grace"/> has passed since it was published, so the shell locks on time even
    /// when the control plane's own expiry does not arrive. A paused session never expires here.
    /// </summary>
    public async Task WatchExpiryAsync(TimeSpan grace, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                using var _ = gate.EnterScope();
                // Checked and swapped under the lock, so a session that arrives meanwhile is not overwritten.
                if (session is not { } current
                    || !current.ExpiredAfter(Stopwatch.GetElapsedTime(sessionAt), grace)) continue;
                logger.LogInformation("Session #{Id} ran out without word from the server; locking", current.Id);
                SetSession(SessionInfo.Expired);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    private NamedPipeServerStream Create() =>
        new(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    /// <summary>
    /// The service runs as SYSTEM and the shell as the interactive user, who would get read access
    /// only by default. Users get no right to create instances, so none can join the agent's; a
    /// pipe of the name made before the agent's is what the shell's <see cref="PipeServerTrust"/>
    /// keeps it off.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private NamedPipeServerStream CreateSecured()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!,
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 0, 0, security);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        var outbox = Channel.CreateUnbounded<string>(new() { SingleReader = true });
        using (gate.EnterScope())
        {
            shells.Add(outbox);
            // Queued under the lock, so no publish can slip between the snapshot and the shell's
            // first live line.
            outbox.Writer.TryWrite(ShellProtocol.StatusLine(status));
            // The shell counts the session's time from when it hears it, so it gets the time left now.
            if (session is not null)
                outbox.Writer.TryWrite(ShellProtocol.SessionLine(session.After(Stopwatch.GetElapsedTime(sessionAt))));
            if (screen is not null) outbox.Writer.TryWrite(ShellProtocol.ScreenLine(screen));
            foreach (var line in state.Values) outbox.Writer.TryWrite(line);
        }
        logger.LogInformation("Shell connected");
        var writing = WriteAsync(pipe, outbox.Reader, ct);
        try
        {
            using var reader = new StreamReader(pipe, Utf8, false, 4096, leaveOpen: true);
            while (await reader.ReadLineAsync(ct) is { } line)
                if (AgentMessage.TryParse(line) is { } message) Heard(message);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            using (gate.EnterScope()) shells.Remove(outbox);
            outbox.Writer.TryComplete();
            await writing;
            await pipe.DisposeAsync();
            logger.LogInformation("Shell disconnected");
        }
    }

    private static async Task WriteAsync(Stream pipe, ChannelReader<string> lines, CancellationToken ct)
    {
        try
        {
            await using var writer = new StreamWriter(pipe, Utf8, 4096, leaveOpen: true);
            await foreach (var line in lines.ReadAllAsync(ct))
            {
                await writer.WriteLineAsync(line);
                await writer.FlushAsync(ct);
            }
        }
        // A broken pipe ends the reader too, which drops the shell.
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
    }

    private void Heard(AgentMessage message)
    {
        if (message.Type == ShellProtocol.Alive)
        {
            if (message.Payload.ValueKind != JsonValueKind.Object
                || !message.Payload.TryGetProperty("pid", out var pid) || !pid.TryGetInt32(out var id)) return;
            using var _ = gate.EnterScope();
            alive[id] = DateTimeOffset.UtcNow;
            lastAlive = new ShellAlive(Flag(message.Payload, "locked"), Flag(message.Payload, "shown"));
            return;
        }
        if (message.Type == ShellProtocol.Diag)
        {
            // The shell's own events also go to the service log, at the level they name.
            var level = Text(message.Payload, "level") switch
            {
                "error" => LogLevel.Error,
                "warn" => LogLevel.Warning,
                _ => LogLevel.Information,
            };
            logger.Log(level, "Shell reports {Kind}: {Message}", Text(message.Payload, "kind"), Text(message.Payload, "message"));
        }
        Upstream?.Invoke(message);
    }

    private static bool Flag(JsonElement payload, string name) =>
        payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    private static string? Text(JsonElement payload, string name) =>
        payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>Caller holds the lock.</summary>
    private void SetSession(SessionInfo value)
    {
        session = value;
        sessionAt = Stopwatch.GetTimestamp();
        Send(ShellProtocol.SessionLine(value));
    }

    /// <summary>Caller holds the lock; the outboxes are unbounded, so this never waits.</summary>
    private void Send(string line)
    {
        foreach (var shell in shells) shell.Writer.TryWrite(line);
    }
}
