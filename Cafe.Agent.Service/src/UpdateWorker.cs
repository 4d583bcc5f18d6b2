using Cafe.Agent.Core;
using Cafe.Agent.Core.Shell;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Cafe.Agent.Service;

/// <summary>
/// SYSTEM-side agent updates: pre-downloads an offered update in the background, throttled while
/// a session is active, and installs it.
/// </summary>
public sealed class UpdateWorker(UpdateCommandHandler updates, ShellHub hub, UpdateDownloader downloader,
    MsiInstaller installer, UpdateOnShutdown onShutdown, ILogger<UpdateWorker> logger) : BackgroundService
{
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(1);
    /// <summary>
    /// 2 MiB per second, which is 2,097,152 bytes, used while a customer session is active.
    /// </summary>
    private const long PlayingBytesPerSecond = 2L << 20;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return;
            // Without a protected updates folder, no download or install ever starts.
            ProtectedFolder.Ensure(AgentPaths.Updates, usersRead: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning("Cannot protect {Directory}: {Message} — updates disabled",
                AgentPaths.Updates, ex.Message);
            return; // no SYSTEM-only directory, no install ever happens
        }
        var runner = new UpdateRunner(updates, downloader, Install, logger);
        using var timer = new PeriodicTimer(Every);
        try
        {
            // The first check waits a full minute after start.
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                // never start a pre-download or install while the shutdown handler or a running
                // msiexec owns the MSI.
                if (!onShutdown.Busy && !installer.Running)
                {
                    // A single timestamp is shared by the deferral check and the runner, so both
                    // judge the same moment.
                    var tickAt = DateTimeOffset.UtcNow;
                    // The download result is ignored; the runner decides on its own whether to
                    // install.
                    if (!downloader.Deferred(tickAt)) await PrepareAsync(stoppingToken);
                    await runner.TickAsync(() => hub.CurrentSession.Active, tickAt, stoppingToken);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    /// <summary>Best-effort background pre-download. The runner still owns whether and when the
    /// update applies; a failed download is only logged.</summary>
    private async Task<bool> PrepareAsync(CancellationToken stoppingToken)
    {
        var offer = updates.Offer;
        // Returns true when nothing needs preparing, meaning no failure occurred.
        if (!UpdatePolicy.ShouldPrepare(AgentVersion.Current, offer, downloader.LastAttempt())) return true;
        try
        {
            // Throttled only while a session is active; idle machines download at full speed.
            await downloader.DownloadAsync(offer, stoppingToken,
                maxBytesPerSecond: hub.CurrentSession.Active ? PlayingBytesPerSecond : null);
            return true;
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException
                                       or OperationCanceledException or UnauthorizedAccessException)
        {
            logger.LogWarning("Agent update {Version} pre-download failed: {Message}", offer.Version, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Starts msiexec and returns at once; installer.Running then blocks further ticks until it
    /// ends.
    /// </summary>
    private bool Install(string msi, UpdateOffer offer)
    {
        installer.Start(msi, offer);
        return true;
    }
}
