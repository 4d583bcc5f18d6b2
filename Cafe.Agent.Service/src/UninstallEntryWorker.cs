using Cafe.Agent.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Cafe.Agent.Service;

/// <summary>
/// Shows this machine's entry in the Windows installed-apps list while <see cref="AdminMode"/> is
/// on and hides it otherwise. Applied on start and again whenever the mode changes.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class UninstallEntryWorker(
    AdminMode mode,
    ILogger<UninstallEntryWorker> logger,
    Func<UninstallEntry>? entry = null) : IHostedService
{
    /// <summary>
    /// An injected factory replaces the machine entry, for instance in tests.
    /// </summary>
    private readonly Func<UninstallEntry> open = entry ?? UninstallEntry.Machine;

    public Task StartAsync(CancellationToken ct)
    {
        // Subscribing before the first apply ensures a change racing with startup is not lost.
        mode.Changed += Apply;
        Apply(mode.Enabled);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct)
    {
        mode.Changed -= Apply;
        return Task.CompletedTask;
    }

    // Registry access can fail (policy, elevation): log and keep running.
    private void Apply(bool adminMode)
    {
        try
        {
            // A log line is written only when the entry reported a change, so repeated applies
            // stay quiet.
            if (open().SetVisible(adminMode) > 0)
                logger.LogInformation("Uninstall entry {State}", adminMode ? "shown" : "hidden");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or System.Security.SecurityException)
        {
            logger.LogWarning("Could not update the uninstall entry: {Message}", ex.Message);
        }
    }
}
