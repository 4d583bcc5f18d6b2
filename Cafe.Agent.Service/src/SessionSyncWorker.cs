/*
 * Notes each connection change in the session handler. After a random startup delay, it sends the
 * session sync request once and then every three minutes until stopping.
 */
using Cafe.Agent.Core;
using Microsoft.Extensions.Hosting;

namespace Cafe.Agent.Service;

/// <summary>
/// Reports this machine's session on a periodic timer, starting after a random delay, and notes
/// connection changes.
/// </summary>
public sealed class SessionSyncWorker(AgentClient client, SessionCommandHandler sessions) : BackgroundService
{
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(3);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The handler is added on each start and never removed.
        client.StatusChanged += status =>
            sessions.Note(status.Connected ? "connected (welcome next)" : "disconnected");

        try
        {
            // Next(30, 180) picks 30 to 179 seconds, because the upper bound is exclusive. This
            // spreads out the machines' first reports.
            await Task.Delay(TimeSpan.FromSeconds(Random.Shared.Next(30, (int)Every.TotalSeconds)),
                stoppingToken);
            using var timer = new PeriodicTimer(Every);
            do
            {
                // The first send comes before any timer wait. The send result is not checked.
                await client.SendAsync(sessions.SyncRequest());
            } while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) { }
    }
}
