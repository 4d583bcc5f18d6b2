using Cafe.Agent.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Cafe.Agent.Service;

/// <summary>
/// Registers the logon guard task on every start, so it always points at the installed exe
/// (an update may have moved it) and comes back if someone deleted it.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class GuardTaskWorker(ILogger<GuardTaskWorker> logger) : IHostedService
{
    public Task StartAsync(CancellationToken ct)
    {
        try
        {
            GuardTaskRegistry.Register(Environment.ProcessPath!);
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Without the task the service still runs; only its logon recovery is missing.
            logger.LogWarning("Guard task not registered: {Message}", e.Message);
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}
