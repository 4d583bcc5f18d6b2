using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Cafe.Agent.Core;

/// <summary>
/// Turns Windows' fullscreen optimizations off for the shell exe (the compatibility layer
/// <c>DISABLEDXMAXIMIZEDWINDOWEDMODE</c>): with them on, a maximized borderless kiosk window can be
/// flipped into a fullscreen mode that games and the lock screen then fight over.
/// </summary>
[SupportedOSPlatform("windows")]
public static class FullscreenOptimizations
{
    private const string Layers = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    private const string Flag = "DISABLEDXMAXIMIZEDWINDOWEDMODE";
    private const string ShellExe = "Cafe.Agent.Shell.exe";

    /// <summary>
    /// Sets the layer under <paramref name="root"/> (HKLM from the service, HKCU from the shell).
    /// <paramref name="self"/>: the calling process is the shell, so its own path is flagged;
    /// otherwise the shell exe installed beside the caller.
    /// </summary>
    public static void Enable(RegistryKey root, bool self)
    {
        var exe = self ? Environment.ProcessPath! : Path.Combine(AppContext.BaseDirectory, ShellExe);
        using var key = root.CreateSubKey(Layers, writable: true);
        if (key.GetValue(exe) is string layers && layers.Split(' ').Contains(Flag)) return;
        key.SetValue(exe, "~ " + Flag, RegistryValueKind.String);
    }
}
