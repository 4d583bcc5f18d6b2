using System.Diagnostics;
using System.ServiceProcess;
using Cafe.Agent.Core;
using Microsoft.Win32;

namespace Cafe.Agent.Service;

/// <summary>The guard's view of the agent service through the service control manager.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsGuardHost(string serviceName) : IGuardHost
{
    private const int AutomaticStart = 2; // SERVICE_AUTO_START, also for the delayed start

    public GuardServiceState State()
    {
        using var service = new ServiceController(serviceName);
        try
        {
            return service.Status switch
            {
                ServiceControllerStatus.Stopped => GuardServiceState.Stopped,
                ServiceControllerStatus.StartPending => GuardServiceState.Starting,
                ServiceControllerStatus.StopPending => GuardServiceState.Stopping,
                ServiceControllerStatus.Running => GuardServiceState.Running,
                _ => GuardServiceState.Other,
            };
        }
        // Status throws for a service that is not registered.
        catch (InvalidOperationException) { return GuardServiceState.Missing; }
    }

    public bool AutoStart()
    {
        using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}");
        return key?.GetValue("Start") is AutomaticStart;
    }

    /// <summary>Through sc.exe: the SCM keeps its own copy, so writing the registry value alone would not count until reboot.</summary>
    public void SetAutoStart()
    {
        using var process = Process.Start(new ProcessStartInfo("sc.exe")
        {
            ArgumentList = { "config", serviceName, "start=", "auto" },
            UseShellExecute = false,
            CreateNoWindow = true,
        }) ?? throw new InvalidOperationException("Cannot start sc.exe");
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"sc.exe config exited {process.ExitCode}");
    }

    public void Start()
    {
        using var service = new ServiceController(serviceName);
        if (service.Status == ServiceControllerStatus.Stopped) service.Start();
    }

    public bool InstallerBusy() => WindowsInstaller.Busy();
}
