using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Cafe.Agent.Shell;

/// <summary>
/// While the screen is locked, a low-level keyboard hook swallows the keys that switch away from
/// the lock screen: Alt+Tab, Alt+Esc, Ctrl+Esc and the Windows keys. The hook is installed only
/// while locked, on the UI thread, whose message loop it needs.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class InputLock
{
    private const int WhKeyboardLl = 13;
    private const int VkTab = 0x09, VkEscape = 0x1B, VkControl = 0x11, VkLWin = 0x5B, VkRWin = 0x5C;
    private const uint LlkhfAltDown = 0x20;

    // Kept in a field: the hook calls through this delegate long after SetWindowsHookEx returns.
    private readonly HookProc proc;
    private nint hook;

    public InputLock() => proc = OnKey;

    public bool Locked
    {
        get => hook != nint.Zero;
        set
        {
            if (value == Locked) return;
            if (value) hook = SetWindowsHookEx(WhKeyboardLl, proc, GetModuleHandle(null), 0);
            else
            {
                UnhookWindowsHookEx(hook);
                hook = nint.Zero;
            }
        }
    }

    private nint OnKey(int code, nint message, ref KeyInfo key)
    {
        // Both key down and key up are swallowed, so the shell never sees half a chord.
        if (code >= 0 && Blocked(key)) return 1;
        return CallNextHookEx(hook, code, message, ref key);
    }

    private static bool Blocked(KeyInfo key)
    {
        var alt = (key.Flags & LlkhfAltDown) != 0;
        var ctrl = (GetAsyncKeyState(VkControl) & 0x8000) != 0;
        return key.VkCode switch
        {
            VkLWin or VkRWin => true,
            VkTab => alt,
            VkEscape => alt || ctrl,
            _ => false,
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyInfo
    {
        public uint VkCode, ScanCode, Flags, Time;
        public nuint ExtraInfo;
    }

    private delegate nint HookProc(int code, nint message, ref KeyInfo key);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int id, HookProc proc, nint module, uint thread);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, ref KeyInfo key);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);
}
