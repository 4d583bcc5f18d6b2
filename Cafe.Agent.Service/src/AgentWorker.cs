using Cafe.Agent.Core;
using Cafe.Agent.Core.Shell;
using Microsoft.Extensions.Hosting;

namespace Cafe.Agent.Service;

/// <summary>
/// Runs the agent client connection for the lifetime of the host.
/// </summary>
public sealed class AgentWorker : BackgroundService
{
    /// <summary>
    /// The host cancels stoppingToken on shutdown, and ending the connection loop depends on
    /// RunAsync honoring it.
    /// </summary>
    private readonly AgentClient client;
    public AgentWorker(AgentClient client) => this.client = client;

    /// <summary>
    /// A fault from RunAsync ends this worker and is handled by the host's BackgroundService
    /// exception policy.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => client.RunAsync(stoppingToken);
}
