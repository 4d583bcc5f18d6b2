namespace Cafe.Agent.Core;

/// <summary>The state the guarded host service can be in.</summary>
public enum GuardServiceState
{
    /// <summary>No such service is registered.</summary>
    Missing,
    Stopped,
    Starting,
    /// <summary>A Stop is pending — the old service instance is still trying to go away.</summary>
    Stopping,
    Running,
    /// <summary>
    /// Any service state not listed above.
    /// </summary>
    Other,
}

/// <summary>What the agent's host guard can observe and do: is the service registered, is it running, fix its start
/// type, start it.</summary>
public interface IGuardHost
{
    GuardServiceState State();

    /// <summary>Whether the service is set to start automatically.</summary>
    bool AutoStart();

    /// <summary>Set the service to start automatically.</summary>
    void SetAutoStart();

    /// <summary>Ask the service control manager to start the host. No effect when already running.</summary>
    void Start();

    /// <summary>An update is installing right now — the guard must not start the old host then, or the installer's
    /// attempt fails mid-handoff.</summary>
    bool InstallerBusy();
}

public enum PendingPowerStep
{
    None,
    Wait,
    Perform,
    Discard,
    /// <summary>No pending action is recorded.</summary>
    Missing,
    /// <summary>The record cannot be read or names no action; it is dropped.</summary>
    Incomplete,
    /// <summary>The recorded action was handed to the power control.</summary>
    Acted,
}

/// <summary>
/// Values combine, so 3 means fix the start type and start the service.
/// </summary>
[Flags]
public enum GuardAction
{
    None = 0,
    /// <summary>Flip the service's start type to automatic.</summary>
    FixStartType = 1,
    Start = 2,
}
