namespace Cafe.Agent.Core;

/// <summary>
/// The <c>Agent</c> configuration section: appsettings.json, agent.json and, on Windows, the
/// installer's registry key (<see cref="RegistryConfigurationSource"/>), in rising precedence.
/// </summary>
public sealed class AgentOptions
{
    /// <summary>The control plane's base address, e.g. https://cp.example:8443/.</summary>
    public string ServerUrl { get; set; } = "";

    /// <summary>The key this agent proves itself with when it asks the control plane for a token.</summary>
    public string AgentKey { get; set; } = "";

    /// <summary>Overrides the OS machine name reported to the control plane.</summary>
    public string? PcName { get; set; }

    /// <summary>Overrides the detected MAC address reported to the control plane.</summary>
    public string? MacAddress { get; set; }

    /// <summary>Where Wake-on-LAN packets go: the LAN broadcast, or 127.0.0.1 for a trial run.</summary>
    public string WakeBroadcast { get; set; } = "255.255.255.255";

    /// <summary>The UDP port of Wake-on-LAN packets (9, discard, by convention).</summary>
    public int WakePort { get; set; } = 9;
}
