/*
 * Two IPowerControl implementations. One starts shutdown.exe to schedule a forced shutdown or
 * reboot after a delay. The other only writes a warning with the requested delay and changes no
 * power state.
 */
using System.Diagnostics;
using Cafe.Agent.Core;
using Microsoft.Extensions.Logging;

namespace Cafe.Agent.Service;

/// <summary>Real power control via shutdown.exe (SYSTEM has SeShutdownPrivilege).</summary>
public sealed class WindowsPowerControl(ILogger<WindowsPowerControl> logger) : IPowerControl
{
    public void Shutdown(TimeSpan delay) => Run("/s", delay);
    public void Reboot(TimeSpan delay) => Run("/r", delay);

    private void Run(string mode, TimeSpan delay)
    {
        // The delay is cut to whole seconds and formatted with invariant culture, so 90.7 seconds
        // becomes "90".
        var seconds = ((int)delay.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Each token is passed separately; /f forces running applications closed and /t sets the
        // countdown. The process is not awaited, and disposing only releases the handle.
        using var process = Process.Start(new ProcessStartInfo("shutdown.exe")
        {
            ArgumentList = { mode, "/f", "/t", seconds },
            UseShellExecute = false,
            CreateNoWindow = true,
        });
        // A null result is only logged, with no retry and no exception to the caller.
        if (process is null) logger.LogError("Failed to start shutdown.exe");
    }
}

/// <summary>Rehearsal build: same audit log, but no power action.</summary>
public sealed class LogOnlyPowerControl(ILogger<LogOnlyPowerControl> logger) : IPowerControl
{
    public void Shutdown(TimeSpan delay) => logger.LogWarning("[PowerEnabled=false] shutdown in {Delay}", delay);
    public void Reboot(TimeSpan delay) => logger.LogWarning("[PowerEnabled=false] reboot in {Delay}", delay);
}
