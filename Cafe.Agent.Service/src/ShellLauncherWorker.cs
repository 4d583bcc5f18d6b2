using Cafe.Agent.Core;
using Cafe.Agent.Core.Shell;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;

namespace Cafe.Agent.Service;

/// <summary>
/// Keeps the interactive shell running on the desktop when hosted as a Windows service. The
/// launcher is told about admin mode, the live shell processes and an expected power action.
/// </summary>
public sealed class ShellLauncherWorker(
    IConfiguration configuration,
    ILoggerFactory loggers,
    AdminMode adminMode,
    DiagnosticsLog diagnostics,
    ShellHub hub,
    PowerIntent power) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var logger = loggers.CreateLogger<ShellLauncherWorker>();
        var shellPath = Path.Combine(AppContext.BaseDirectory, "Cafe.Agent.Shell.exe");
        // Any failed condition makes this worker a no-op; the shell launch can be turned off with
        // Agent:LaunchShell set to false.
        if (!OperatingSystem.IsWindows() || !WindowsServiceHelpers.IsWindowsService()
            || !configuration.GetValue("Agent:LaunchShell", true) || !File.Exists(shellPath))
        {
            logger.LogInformation("Shell launcher disabled");
            return Task.CompletedTask;
        }
        // The delegates are read on each use, so admin mode and the expected power state stay
        // current without restarting the launcher.
        var launcher = new ShellLauncher(new WindowsShellHost(shellPath),
            loggers.CreateLogger<ShellLauncher>(), logWriter: diagnostics,
            adminMode: () => adminMode.Enabled, alivePids: hub.AlivePids,
            relaxed: () => power.Expected);
        return launcher.RunAsync(stoppingToken);
    }
}
