namespace Cafe.Agent.Core;

/// <summary>
/// The power control every power command goes through. A shutdown or restart with a prepared
/// agent update first installs it: the action is recorded in the <see cref="PendingPowerStore"/>
/// and carried out once the install is over — by the new service after the MSI restarted it, or
/// here when this process is still alive (the install failed, or did not restart the service).
/// Without a prepared update the action goes straight on to the raw control.
/// </summary>
public sealed class UpdateOnShutdown(IPowerControl raw, UpdateCommandHandler updates, UpdateDownloader downloader,
    PendingPowerStore store, IUpdateInstaller installer, ILogger<UpdateOnShutdown> logger,
    DiagnosticsLog diagnostics, TimeProvider? clock = null) : IPowerControl
{
    private readonly TimeProvider time = clock ?? TimeProvider.System;

    /// <summary>How long an install may run before the recorded action is checked again.</summary>
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(10);

    /// <summary>How often a record that must still wait is looked at again.</summary>
    private static readonly TimeSpan Recheck = TimeSpan.FromSeconds(3);

    private readonly Lock gate = new();
    private bool busy;

    /// <summary>An install started for a power action is running, or its action is still to be applied.</summary>
    public bool Busy
    {
        get { lock (gate) return busy; }
    }

    public void Shutdown(TimeSpan delay) => Request(PowerCommandHandler.Shutdown, delay);

    public void Reboot(TimeSpan delay) => Request(PowerCommandHandler.Reboot, delay);

    private void Request(string action, TimeSpan delay)
    {
        Task install;
        lock (gate)
        {
            var now = time.GetUtcNow();
            // A second request while one is pending replaces it: the latest word is the one carried out.
            if (busy)
            {
                store.Record(action, delay, now);
                logger.LogInformation("Agent update installing — {Action} recorded for afterwards", action);
                return;
            }
            var offer = updates.Offer;
            // An install the update worker started is waited out, so the machine never goes down mid-install.
            var running = installer.Running;
            var msi = !running && UpdatePolicy.ShouldPrepare(AgentVersion.Current, offer, downloader.LastAttempt())
                ? downloader.Prepared(offer)
                : null;
            if (!running && msi is null)
            {
                Hand(raw, action, delay);
                return;
            }
            try
            {
                // Counted inside the try, before the record: a failure of either leaves neither the
                // gate busy for good nor a record a later agent would carry out a second time.
                if (msi is not null) downloader.RecordAttempt(offer!, now);
                store.Record(action, delay, now);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Without a record nobody would carry the action out after the install: the customer's
                // shutdown matters more than the update.
                logger.LogWarning("Cannot record pending {Action}: {Message}", action, e.Message);
                Hand(raw, action, delay);
                return;
            }
            busy = true;
            if (msi is not null)
            {
                diagnostics.Record("update_shutdown", "info",
                    $"Agent update {offer!.Version} installs before the {action}");
                logger.LogWarning("Installing agent update {Version} before the {Action}", offer.Version, action);
                install = installer.InstallAsync(msi, offer, InstallTimeout);
            }
            else
            {
                logger.LogWarning("Agent update installing — {Action} waits for it", action);
                install = installer.WaitAsync(InstallTimeout);
            }
        }
        _ = FinishAsync(install);
    }

    /// <summary>
    /// Reached only while this process lives on after the install: the recorded action is applied
    /// by the store's rule, which waits while msiexec still runs.
    /// </summary>
    private async Task FinishAsync(Task install)
    {
        try
        {
            await install;
            if (install is Task<int?> { Result: var code })
                logger.LogWarning("Agent update install ended with {Code} — the service was not restarted",
                    code?.ToString() ?? "a timeout");
        }
        catch (Exception e)
        {
            // Whatever went wrong, the customer's action must still happen.
            logger.LogError("Agent update install failed: {Message}", e.Message);
            diagnostics.Record("update_shutdown", "error", "Agent update install failed", e.Message);
        }
        while (true)
        {
            // Applied under the gate, so a request arriving meanwhile is either in this record or
            // finds the gate open and goes on by itself.
            lock (gate)
            {
                try
                {
                    if (store.Apply(raw, time.GetUtcNow(), installer.Running, AgentVersion.Current, diagnostics)
                        != PendingPowerStep.Wait)
                    {
                        busy = false;
                        return;
                    }
                }
                catch (Exception e)
                {
                    // Nobody observes this task: a power control that throws must not leave the gate
                    // busy, parking every later request and the update worker for good.
                    busy = false;
                    logger.LogError("Pending power action failed: {Message}", e.Message);
                    return;
                }
            }
            await Task.Delay(Recheck);
        }
    }

    private static void Hand(IPowerControl power, string action, TimeSpan delay)
    {
        if (action == PowerCommandHandler.Shutdown) power.Shutdown(delay);
        else power.Reboot(delay);
    }
}
