using System.Text.Json;

namespace Cafe.Agent.Core;

/// <summary>
/// A power action the control plane asked for while an agent update was being installed. The MSI
/// upgrade restarts the service, so the request is kept on disk and carried out by whichever agent
/// process runs once the installer is done — the new service, or the guard at the next logon.
/// </summary>
public sealed class PendingPowerStore(string path)
{
    /// <summary>How long a fresh record waits for msiexec to show up as busy before the update counts as done.</summary>
    public static readonly TimeSpan StartGrace = TimeSpan.FromMinutes(1);

    /// <summary>A record older than this belongs to a machine that has long since gone down some other way.</summary>
    private static readonly TimeSpan MaxAge = TimeSpan.FromHours(1);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record Pending(string Action, int DelaySeconds, string FromVersion, DateTimeOffset At);

    /// <summary>Remembers the action (<c>shutdown</c> or <c>reboot</c>) asked for at <paramref name="now"/>.</summary>
    public void Record(string action, TimeSpan delay, DateTimeOffset now)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Written aside and moved over, so a reader never sees half a record.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(
            new Pending(action, (int)delay.TotalSeconds, AgentVersion.Current, now), Json));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>What to do with a record: wait while an install may still run, drop a stale one, else perform it.</summary>
    private static PendingPowerStep Decide(DateTimeOffset at, string fromVersion, DateTimeOffset now,
        bool installerBusy, string agentVersion)
    {
        if (now - at > MaxAge) return PendingPowerStep.Discard;
        // Until the version changes, a record younger than the grace may be ahead of msiexec's start.
        if (installerBusy || (agentVersion == fromVersion && now - at < StartGrace)) return PendingPowerStep.Wait;
        return PendingPowerStep.Perform;
    }

    /// <summary>
    /// Carries out the recorded action once the installer is done: <see cref="PendingPowerStep.Missing"/>
    /// with no record, <see cref="PendingPowerStep.Incomplete"/> for one that cannot be read,
    /// <see cref="PendingPowerStep.Wait"/> while the update may still be installing,
    /// <see cref="PendingPowerStep.Discard"/> for a stale one, and <see cref="PendingPowerStep.Acted"/>
    /// once the action is handed to <paramref name="power"/>.
    /// </summary>
    public PendingPowerStep Apply(IPowerControl power, DateTimeOffset now, bool installerBusy, string agentVersion,
        DiagnosticsLog diagnostics)
    {
        if (!File.Exists(path)) return PendingPowerStep.Missing;
        Pending? pending;
        try
        {
            pending = JsonSerializer.Deserialize<Pending>(File.ReadAllText(path), Json);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            pending = null;
        }
        if (pending is not { Action: PowerCommandHandler.Shutdown or PowerCommandHandler.Reboot, FromVersion: not null })
        {
            Delete();
            diagnostics.Record("pending_power", "warn", "Unreadable pending power action dropped");
            return PendingPowerStep.Incomplete;
        }
        var step = Decide(pending.At, pending.FromVersion, now, installerBusy, agentVersion);
        if (step == PendingPowerStep.Wait) return step;
        // Removed before acting, so a machine going down never finds the same request again.
        Delete();
        if (step == PendingPowerStep.Discard)
        {
            diagnostics.Record("pending_power", "warn", $"Stale pending {pending.Action} from {pending.At:O} dropped");
            return step;
        }
        diagnostics.Record("pending_power", "info",
            $"Agent update {pending.FromVersion} → {agentVersion} done, {pending.Action} as requested");
        var delay = TimeSpan.FromSeconds(Math.Max(0, pending.DelaySeconds));
        if (pending.Action == PowerCommandHandler.Shutdown) power.Shutdown(delay);
        else power.Reboot(delay);
        return PendingPowerStep.Acted;
    }

    private void Delete()
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
