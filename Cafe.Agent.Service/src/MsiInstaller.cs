using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using Cafe.Agent.Core;
using Microsoft.Extensions.Logging;

namespace Cafe.Agent.Service;

/// <summary>
/// Runs an agent update package through msiexec, quietly and without a reboot, with a verbose log
/// beside the package. Windows only: it is reached only through the update worker, which returns
/// at once on any other OS, and through a prepared package, which only that worker downloads.
/// </summary>
public sealed class MsiInstaller(ILogger<MsiInstaller> logger) : IUpdateInstaller
{
    private readonly Lock gate = new();
    private Process? process;

    /// <summary>An msiexec this installer started is still running.</summary>
    public bool Running
    {
        get { lock (gate) return process is { HasExited: false }; }
    }

    /// <summary>Starts the install and returns at once; <see cref="Running"/> tells when it is over.</summary>
    public void Start(string msi, UpdateOffer offer) => Launch(msi, offer);

    /// <summary>
    /// Installs and waits: the exit code (0, or 3010 when a reboot is due), or null when it is
    /// still running after <paramref name="timeout"/> (and is left to finish).
    /// </summary>
    public async Task<int?> InstallAsync(string msi, UpdateOffer offer, TimeSpan timeout)
    {
        // Yields first, so the caller never blocks on the process start.
        await Task.Yield();
        if (Launch(msi, offer) is not { } started) return null;
        return await ExitAsync(started, timeout) ? started.ExitCode : null;
    }

    /// <summary>Waits for the running install, if any, at most <paramref name="timeout"/>.</summary>
    public async Task WaitAsync(TimeSpan timeout)
    {
        Process? running;
        lock (gate) running = process;
        if (running is not null) await ExitAsync(running, timeout);
    }

    private Process? Launch(string msi, UpdateOffer offer)
    {
        // One log per version, overwritten by each attempt, so retries do not pile logs up.
        var log = Path.Combine(Path.GetDirectoryName(msi)!, $"install-{offer.Version}.log");
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"))
        {
            ArgumentList = { "/i", msi, "/qn", "/norestart", "/l*v", log },
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        Process? started;
        lock (gate)
        {
            // The update worker and update-on-shutdown may reach for the package at the same
            // moment: the second joins the msiexec already running instead of starting one that
            // fails with 1618 and takes the first one's place in Running.
            if (process is { HasExited: false } running) return running;
            try
            {
                started = Process.Start(start);
            }
            catch (Win32Exception e)
            {
                // The attempt is already counted, so a machine that cannot start msiexec stops trying.
                logger.LogError("Cannot start msiexec for agent update {Version}: {Message}", offer.Version, e.Message);
                return null;
            }
            process?.Dispose();
            process = started;
        }
        logger.LogWarning("msiexec started for agent update {Version} (log {Log})", offer.Version, log);
        return started;
    }

    private static async Task<bool> ExitAsync(Process running, TimeSpan timeout)
    {
        using var limit = new CancellationTokenSource(timeout);
        try
        {
            await running.WaitForExitAsync(limit.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}

/// <summary>The machine's Windows Installer, whoever started it.</summary>
[SupportedOSPlatform("windows")]
public static class WindowsInstaller
{
    /// <summary>
    /// Another install is running: Windows Installer holds the global <c>_MSIExecute</c> mutex for
    /// the whole execution of any package. Only an owner counts: that it is held is what the
    /// installer promises, not that the object is gone when no package runs.
    /// </summary>
    public static bool Busy()
    {
        try
        {
            if (!Mutex.TryOpenExisting(@"Global\_MSIExecute", out var mutex)) return false;
            using (mutex)
            {
                try
                {
                    if (!mutex.WaitOne(0)) return true;
                }
                catch (AbandonedMutexException)
                {
                    // Its owner died: the wait handed ownership over all the same.
                }
                mutex.ReleaseMutex();
                return false;
            }
        }
        catch (UnauthorizedAccessException)
        {
            // It exists; this account just may not touch it.
            return true;
        }
    }
}
