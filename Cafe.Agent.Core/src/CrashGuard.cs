using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Cafe.Agent.Core;

/// <summary>
/// A café machine has nobody to click away a crash dialog: the error-reporting popup is switched
/// off for this process, and an unhandled exception leaves one last line in the diagnostics log
/// before the process ends.
/// </summary>
[SupportedOSPlatform("windows")]
public static class CrashGuard
{
    private const uint SemFailCriticalErrors = 0x0001, SemNoGpFaultErrorBox = 0x0002, SemNoOpenFileErrorBox = 0x8000;

    public static void Install()
    {
        SetErrorMode(SemFailCriticalErrors | SemNoGpFaultErrorBox | SemNoOpenFileErrorBox);
        var log = new DiagnosticsLog(Path.Combine(AgentPaths.Root, "diagnostics", "events.jsonl"));
        AppDomain.CurrentDomain.UnhandledException += (_, e) => log.Record("crash", "error",
            $"{Path.GetFileName(Environment.ProcessPath)} crashed", e.ExceptionObject.ToString());
    }

    [DllImport("kernel32.dll")]
    private static extern uint SetErrorMode(uint mode);
}
