using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Cafe.Agent.Shell;

/// <summary>
/// A plain full-screen window behind the menu while the session is open, so the desktop (its
/// icons, its shortcuts) is never what the customer sees around or under the menu. It never takes
/// focus by itself and stays out of Alt+Tab; a click on it asks for the menu.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class Backdrop : Window
{
    private const int GwlExStyle = -20;
    private const int WsExToolWindow = 0x80;

    public event Action? MenuRequested;

    public Backdrop()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = false;
        Background = Brushes.Black;
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            SetWindowLong(handle, GwlExStyle, GetWindowLong(handle, GwlExStyle) | WsExToolWindow);
        };
        MouseDown += (_, _) => MenuRequested?.Invoke();
    }

    /// <summary>Covers every screen; the menu, activated next, stays in front of it.</summary>
    public void Cover()
    {
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        if (!IsVisible) Show();
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(nint hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(nint hWnd, int index, int value);
}
