using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Cafe.Agent.Shell;

/// <summary>How long the customer has not touched the keyboard or mouse, anywhere in the session.</summary>
[SupportedOSPlatform("windows")]
public static class InputIdle
{
    public static TimeSpan Elapsed()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        // Both are milliseconds since boot; the 32-bit tick wraps after 49.7 days, which the
        // unsigned subtraction of the low halves absorbs.
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount64 - info.Time));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size, Time;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);
}
