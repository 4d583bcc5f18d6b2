using Cafe.Agent.Core;
using Cafe.Agent.Core.Shell;
using Microsoft.Extensions.Hosting;

namespace Cafe.Agent.Service;

/// <summary>
/// Local IPC hub. Routes command-server traffic in both directions, relays chat, publishes the
/// session/status snapshots and cues the expiry moment locally.
/// </summary>
public sealed class ShellHubWorker(
    ShellHub hub,
    AgentClient client,
    SessionCommandHandler sessions,
    ScreenCommandHandler screens,
    ChatCommandHandler chat,
    ClientStateCommandHandler clientState,
    IPowerControl power) : BackgroundService
{
    // cue slightly past the server's own expiry so a barely-slow clock does not fire early
    private static readonly TimeSpan LocalExpiryGrace = TimeSpan.FromSeconds(90);

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // All subscriptions happen before the hub runs, so no early event reaches it unrouted.
        client.StatusChanged += hub.Publish;
        sessions.SessionChanged += hub.Publish;
        screens.ScreenChanged += hub.Publish;
        screens.NoticeReceived += hub.Publish;
        screens.CloseAppsReceived += hub.PublishCloseApps;
        chat.Received += hub.Relay;
        clientState.Received += hub.PublishState;
        // The returned task is discarded by the event, so forwarding failures do not surface here.
        hub.Upstream += message => ForwardAsync(message);

        // Both loops share the stopping token; the worker ends only when both have finished.
        return Task.WhenAll(
            hub.RunAsync(stoppingToken),
            hub.WatchExpiryAsync(LocalExpiryGrace, stoppingToken));
    }

    private async Task ForwardAsync(AgentMessage message)
    {
        // A message that was sent needs no local handling.
        var sent = await client.SendAsync(message);
        // Shell-UI preferences and the shell's own reports that could not be sent are dropped
        // without a notice; the hub has already logged a report.
        if (sent || message.Type is "game_icon" or "ui_state" or "diag") return;

        // Cloud unreachable: act locally where possible, otherwise tell the shell.
        if (LocalPower.ApplyOffline(message, power)) return;

        // Anything that cannot be applied offline is answered with an offline notice for that
        // message type.
        hub.Relay(ChatRelay.Offline(message.Type));
    }
}
