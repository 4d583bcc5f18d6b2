namespace Cafe.Agent.Core;

/// <summary>
/// <c>--guard</c>: the logon companion (<see cref="GuardTaskRegistry"/>) that brings a stopped or
/// disabled agent service back, then carries out a power action an agent update left pending.
/// </summary>
public static class GuardCommand
{
    internal const string Switch = "--guard";

    public static bool Matches(string[] args) => args.Contains(Switch, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// What the guard does about the service: nothing for a missing service or while an installer
    /// runs (it owns the service then); otherwise set the start type back to automatic when it is
    /// not, and start a stopped service. A stopping one is left alone — its old instance is still
    /// going away and a start would fail.
    /// </summary>
    private static GuardAction Decide(GuardServiceState state, bool autoStart, bool installerBusy)
    {
        if (state == GuardServiceState.Missing || installerBusy) return GuardAction.None;
        var action = autoStart ? GuardAction.None : GuardAction.FixStartType;
        return state == GuardServiceState.Stopped ? action | GuardAction.Start : action;
    }

    /// <summary>Acts on the service, then on a pending power action; 0 when done.</summary>
    public static int Run(IGuardHost host, PendingPowerStore store, IPowerControl power, DiagnosticsLog diagnostics,
        DateTimeOffset now)
    {
        var state = host.State();
        // Read once, so the service decision and the pending power action see the same installer.
        var busy = host.InstallerBusy();
        var action = Decide(state, host.AutoStart(), busy);
        if (action.HasFlag(GuardAction.FixStartType)) host.SetAutoStart();
        if (action.HasFlag(GuardAction.Start)) host.Start();
        if (action != GuardAction.None)
            diagnostics.Record("guard", "warn", $"Agent service was {state}: {action}");
        store.Apply(power, now, busy, AgentVersion.Current, diagnostics);
        return 0;
    }
}
