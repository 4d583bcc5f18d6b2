using Cafe.Agent.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Cafe.Agent.Service;

/// <summary>
/// Applies a recorded pending power action: once the agent update has finished the machine may
/// lock or shut down; until then the intent is rechecked.
/// </summary>
public sealed class PendingPowerWorker(IPowerControl power, DiagnosticsLog diagnostics,
    ILogger<PendingPowerWorker> logger) : BackgroundService
{
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(3);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!OperatingSystem.IsWindows()) return;
        var store = AgentPaths.PendingPower();
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // The installer-busy flag and current version are read fresh on each pass, so the
                // store decides against the live state every three seconds.
                var step = store.Apply(power, DateTimeOffset.UtcNow, WindowsInstaller.Busy(),
                    AgentVersion.Current, diagnostics);
                // Missing, Incomplete and Acted all end the worker for good; any other step keeps
                // polling until cancellation.
                if (step is PendingPowerStep.Missing or PendingPowerStep.Incomplete or PendingPowerStep.Acted)
                {
                    if (step == PendingPowerStep.Acted)
                        logger.LogWarning("Agent update finished — performing the requested power action");
                    return;
                }
                // otherwise: recheck soon
                await Task.Delay(Every, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }
}
