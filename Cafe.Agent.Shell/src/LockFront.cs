using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Interop;
using Cafe.Agent.Core.Shell;

namespace Cafe.Agent.Shell;

/// <summary>
/// Keeps the lock screen in front: other programs' windows are minimized, and the window is
/// forced to the foreground, which Windows refuses to a process that does not own the input
/// unless it joins the foreground thread's input first.
/// </summary>
[SupportedOSPlatform("windows")]
public static class LockFront
{
    private const uint GwOwner = 4;
    private const int GwlExStyle = -20;
    private const int WsExToolWindow = 0x80;
    private const int SwMinimize = 6;
    private const int SwRestore = 9;

    /// <summary>
    /// Minimizes the visible, unowned top-level windows of every other process except Windows'
    /// own (<see cref="UserApps.Keep"/>: the taskbar and desktop are not to be minimized);
    /// the names of the processes it minimized, or null when there were none.
    /// </summary>
    public static string? MinimizeForeign()
    {
        var own = (uint)Environment.ProcessId;
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out var pid);
            if (pid != own && IsWindowVisible(hwnd) && !IsIconic(hwnd)
                && GetWindow(hwnd, GwOwner) == nint.Zero
                && (GetWindowLong(hwnd, GwlExStyle) & WsExToolWindow) == 0
                && Name(pid) is { } name && !UserApps.Keep.Contains(name))
            {
                // Async, so a hung window cannot stall the lock screen's timer.
                ShowWindowAsync(hwnd, SwMinimize);
                names.Add(name);
            }
            return true;
        }, nint.Zero);
        return names.Count == 0 ? null : string.Join(", ", names);
    }

    /// <summary>Forces <paramref name="window"/> to the foreground; true when it is in front.</summary>
    public static bool Bring(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == nint.Zero) return false;
        var foreground = GetForegroundWindow();
        if (foreground == handle) return true;
        var mine = GetCurrentThreadId();
        var theirs = foreground == nint.Zero ? 0 : GetWindowThreadProcessId(foreground, out _);
        // Joined to the foreground thread's input, this thread may take the foreground.
        var attached = theirs != 0 && theirs != mine && AttachThreadInput(mine, theirs, true);
        try
        {
            if (IsIconic(handle)) ShowWindow(handle, SwRestore);
            BringWindowToTop(handle);
            SetForegroundWindow(handle);
        }
        finally
        {
            if (attached) AttachThreadInput(mine, theirs, false);
        }
        return GetForegroundWindow() == handle;
    }

    /// <summary>The process name of the foreground window, or null when there is none.</summary>
    public static string? ForegroundProcess()
    {
        var foreground = GetForegroundWindow();
        if (foreground == nint.Zero) return null;
        GetWindowThreadProcessId(foreground, out var pid);
        return Name(pid);
    }

    private static string? Name(uint pid)
    {
        if (pid == 0) return null;   // no window, or one already gone
        try
        {
            using var process = Process.GetProcessById((int)pid);
            return process.ProcessName;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            return null;   // gone meanwhile
        }
    }

    private delegate bool EnumWindowsProc(nint hwnd, nint param);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint param);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hwnd, uint command);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(nint hwnd, int command);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint attach, uint to, bool join);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
}
