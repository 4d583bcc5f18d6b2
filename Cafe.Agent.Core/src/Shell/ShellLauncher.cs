namespace Cafe.Agent.Core.Shell;

/// <summary>A started shell: its process id, and its exit code once it has ended.</summary>
public sealed record ShellProcess(int Pid, Task<int> Exited);

/// <summary>Where the shell runs: the interactive user's session on Windows.</summary>
public interface IShellHost
{
    /// <summary>
    /// Starts the shell in the interactive session; null while no user is signed in there, or while a
    /// shell already runs there.
    /// </summary>
    ShellProcess? Start();

    /// <summary>How the machine stood when the shell ended: uptime, logon, live games, who shut Windows down.</summary>
    ShellExitContext Context();
}

/// <summary>
/// Keeps the shell running: starts it when a user is signed in, waits for it to end, writes what
/// happened to the diagnostics log and starts it again, pausing longer after each failure in a
/// row. An exit while a power action is expected (<paramref name="relaxed"/>) or at log-off is
/// not a failure. While admin mode is on, staff work on the plain desktop, so no shell is started;
/// a shell the hub still hears from (one started before this service restarted) is not started a
/// second time.
/// </summary>
public sealed class ShellLauncher(
    IShellHost host,
    ILogger<ShellLauncher> logger,
    DiagnosticsLog logWriter,
    Func<bool> adminMode,
    Func<IReadOnlyCollection<int>> alivePids,
    Func<bool> relaxed)
{
    /// <summary>How often a launcher with nothing to start looks again.</summary>
    private static readonly TimeSpan Poll = TimeSpan.FromSeconds(5);

    public async Task RunAsync(CancellationToken ct)
    {
        var failures = 0;
        int? ended = null;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The hub keeps an ended shell's pid for a while after its last report; that one is
                // known to be gone.
                if (adminMode() || alivePids().Any(pid => pid != ended))
                {
                    await Task.Delay(Poll, ct);
                    continue;
                }
                ShellProcess? shell;
                try
                {
                    shell = host.Start();
                }
                catch (System.ComponentModel.Win32Exception e)
                {
                    failures++;
                    logger.LogError("Shell start failed: {Message}", e.Message);
                    logWriter.Record("shell_start", "error", "Shell start failed", e.Message);
                    await Task.Delay(Pause(failures), ct);
                    continue;
                }
                if (shell is null)
                {
                    await Task.Delay(Poll, ct);
                    continue;
                }
                logger.LogInformation("Shell started, pid {Pid}", shell.Pid);
                var started = DateTimeOffset.UtcNow;
                var exit = new ShellExit(await shell.Exited.WaitAsync(ct), DateTimeOffset.UtcNow - started);
                ended = shell.Pid;
                var expected = relaxed() || ShellExitText.IsLogoff(exit);
                failures = expected ? 0 : failures + 1;
                var text = ShellExitText.Describe(exit)!;
                logger.Log(expected ? LogLevel.Information : LogLevel.Warning, "Shell exited: {Exit}", text);
                logWriter.Record("shell_exit", expected ? "info" : "error", text, host.Context().Describe());
                await Task.Delay(Pause(failures), ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>
    /// A second after an expected exit or a first failure, then doubling with each failure in a
    /// row up to a minute, so a shell that cannot start does not spin.
    /// </summary>
    private static TimeSpan Pause(int failures) =>
        TimeSpan.FromSeconds(Math.Min(60, 1 << Math.Clamp(failures - 1, 0, 6)));
}
