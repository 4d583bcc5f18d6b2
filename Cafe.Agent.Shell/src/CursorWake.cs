using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;

namespace Cafe.Agent.Shell;

/// <summary>
/// The kiosk starts at boot with nobody at the mouse: Windows may keep the cursor hidden until the
/// mouse first moves. This wakes the cursor once.
/// </summary>
[SupportedOSPlatform("windows")]
public static class CursorWake
{
    private const uint InputMouse = 0, MouseEventMove = 0x1;

    public static void Start(Window window)
    {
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

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);
}
