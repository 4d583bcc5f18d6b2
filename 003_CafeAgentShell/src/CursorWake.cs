using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;

namespace Cafe.Agent.Shell;

/// <summary>
/// The kiosk starts at boot with nobody at the mouse: Windows may keep the cursor hidden until the
/// mouse first moves, and would turn the display off or sleep while the lock screen waits for the
/// next customer. This keeps the display on while the kiosk window lives and wakes the cursor once.
/// </summary>
[SupportedOSPlatform("windows")]
public static class CursorWake
{
    private const uint EsSystemRequired = 0x1, EsDisplayRequired = 0x2, EsContinuous = 0x80000000;
    private const uint InputMouse = 0, MouseEventMove = 0x1;

    public static void Start(Window window)
    {
        // Continuous: holds on the calling (UI) thread until the window closes.
        SetThreadExecutionState(EsContinuous | EsSystemRequired | EsDisplayRequired);
        window.Closed += (_, _) => SetThreadExecutionState(EsContinuous);
        // One pixel there and back is real mouse input, which ends the hidden-cursor state. Done
        // once only: repeated, it would reset the input idle time the UI swap waits for.
        SendInput(2, [Move(1), Move(-1)], Marshal.SizeOf<Input>());
    }

    private static Input Move(int dx) =>
        new() { Type = InputMouse, Mouse = new MouseInput { Dx = dx, Flags = MouseEventMove } };

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx, Dy;
        public uint MouseData, Flags, Time;
        public nuint ExtraInfo;
    }

    // INPUT is a type tag and a union whose largest member is the mouse one, so declaring only
    // that gives the size SendInput checks.
    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public MouseInput Mouse;
    }

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);
}
