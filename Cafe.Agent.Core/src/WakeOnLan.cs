namespace Cafe.Agent.Core;

/// <summary>What the agent can report about this machine's identity on the network.</summary>
public interface IMachineIdentity
{
    /// <summary>Current machine name, reported at registration.</summary>
    string PcName();
    /// <summary>MAC of the adapter that carries the route to the server. null = nothing to report.</summary>
    string? MacAddress(Uri serverUrl);
}

/// <summary>Sends Wake-on-LAN packets, best-effort.</summary>
public interface IWakeOnLan
{
    /// <summary>
    /// The packet is the complete payload; building it is the caller's job.
    /// </summary>
    Task SendAsync(byte[] packet, CancellationToken ct);
}
