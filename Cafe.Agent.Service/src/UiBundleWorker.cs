/*
 * Makes sure the UI folder exists and is protected with read access for users. It then ticks a
 * UiBundleRunner every 15 seconds with the current session activity. Alongside this, it watches
 * upstream shell messages for a failed bundle version. When the runner accepts that failure, it
 * drops the hub's "ui_bundle" state. If the folder cannot be protected, the worker ends and no
 * bundle is ever applied.
 */
using Cafe.Agent.Core;
using Cafe.Agent.Core.Shell;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Cafe.Agent.Service;

/// <summary>
/// Applies client UI bundle offers from the bundle store for the shell and withdraws a bundle the
/// shell reports it could not load.
/// </summary>
public sealed class UiBundleWorker(
    UiUpdateCommandHandler offers,
    UiBundleStore store,
    ShellHub hub,
    ILogger<UiBundleWorker> logger) : BackgroundService
{
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(15);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // On other platforms the worker ends here, with no runner and no subscription.
            if (!OperatingSystem.IsWindows()) return;
            ProtectedFolder.Ensure(AgentPaths.Ui, usersRead: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning("Cannot protect {Directory}: {Message} — client UI updates disabled",
                AgentPaths.Ui, ex.Message);
            return;
        }

        var runner = new UiBundleRunner(offers, store, hub.PublishState, logger);
        // This is subscribed only after the folder is ready and stays attached. Messages with no
        // failed version are ignored.
        hub.Upstream += message =>
        {
            var version = UiBundleRunner.FailedVersion(message);
            if (version is null) return;
            logger.LogWarning("Shell could not load client UI bundle {Version}", version);
            // The published state is forgotten only when Failed returns true.
            if (runner.Failed(version)) hub.ForgetState("ui_bundle");
        };

        using var timer = new PeriodicTimer(Every);
        try
        {
            // A do-while runs the first tick at once instead of after 15 seconds.
            do
            {
                // Session activity is read fresh on each tick.
                await runner.TickAsync(hub.CurrentSession.Active, stoppingToken);
            } while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }
}
