/*
 * Declares the agent's ports. Command handlers are matched by message type. Power control shuts
 * down or reboots after a delay. An update installer runs an MSI with a timeout. Hives are opened
 * per user SID. A WebSocket connector takes a bearer token.
 */
using System.Net.WebSockets;
using System.Runtime.Versioning;

namespace Cafe.Agent.Core;

public interface ICommandHandler
{
    IReadOnlyCollection<string> Types { get; }
    Task HandleAsync(AgentMessage command, CancellationToken ct);
}

public interface IPowerControl
{
    void Shutdown(TimeSpan delay);
    void Reboot(TimeSpan delay);
}

public interface IUpdateInstaller
{
    bool Running { get; }
    Task<int?> InstallAsync(string msi, UpdateOffer offer, TimeSpan timeout);
    Task WaitAsync(TimeSpan timeout);
}

[SupportedOSPlatform("windows")]
public interface IUserHives
{
    UserHive Open(string sid);
}

public enum UpdateTick
{
    Skipped,
    Installing,
    Failed,
}

public delegate Task<WebSocket> WebSocketConnector(Uri uri, string bearerToken, CancellationToken ct);
