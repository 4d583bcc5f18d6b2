using System.ComponentModel;
using System.Diagnostics;

namespace Cafe.Agent.Core.Shell;

/// <summary>The customer's own apps, as opposed to what Windows and the agent need to keep running.</summary>
public static class UserApps
{
    /// <summary>
    /// Process names (no .exe, any case) that are never the customer's to lose: the Windows shell
    /// and system processes, and WebView2's, which draws the agent's own screen.
    /// </summary>
    public static readonly IReadOnlySet<string> Keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "svchost",
        "fontdrvhost", "dwm", "explorer", "sihost", "taskhostw", "ctfmon", "conhost", "dllhost", "RuntimeBroker",
        "ShellExperienceHost", "StartMenuExperienceHost", "SearchHost", "SearchApp", "SearchIndexer",
        "TextInputHost", "LockApp", "ApplicationFrameHost", "SecurityHealthSystray", "SecurityHealthService",
        "audiodg", "spoolsv", "userinit", "LogonUI", "msedgewebview2",
    };

    /// <summary>
    /// After checkout: asks every windowed app of this session to close (the app may save or
    /// clean up), then kills those still running when <paramref name="timeout"/> has passed. What
    /// <see cref="Keep"/> names, the agent's own processes and this process are left alone.
    /// </summary>
    public static void CloseAll(ILogger logger, TimeSpan timeout)
    {
        using Process self = Process.GetCurrentProcess();
        List<Process> closing = [];
        foreach (Process process in Process.GetProcesses())
        {
            try
            {
                // Only processes with a main window are the customer's apps; background ones
                // belong to Windows or drivers.
                if (process.Id != self.Id && process.SessionId == self.SessionId
                    && process.MainWindowHandle != 0 && !ProcessCommandHandler.IsProtected(process.ProcessName))
                {
                    process.CloseMainWindow();
                    closing.Add(process);
                    continue;
                }
            }
            catch (Exception e) when (e is InvalidOperationException or Win32Exception)
            {
                // Exited or inaccessible since the snapshot.
            }

            process.Dispose();
        }

        Stopwatch waited = Stopwatch.StartNew();
        foreach (Process process in closing)
        {
            using (process)
            {
                try
                {
                    TimeSpan left = timeout - waited.Elapsed;
                    if (process.WaitForExit(left > TimeSpan.Zero ? left : TimeSpan.Zero)) continue;
                    logger.LogInformation("Killing {Name} ({Pid}): did not close", process.ProcessName, process.Id);
                    process.Kill();
                }
                catch (Exception e) when (e is InvalidOperationException or Win32Exception or NotSupportedException)
                {
                    logger.LogWarning("Could not close {Pid}: {Message}", process.Id, e.Message);
                }
            }
        }
    }
}
