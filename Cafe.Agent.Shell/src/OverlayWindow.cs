using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Cafe.Agent.Core.Shell;

namespace Cafe.Agent.Shell;

/// <summary>
/// A floating, click-through pill for the words that need no click: the time
/// warning, and under it the notice. It never takes focus or eats input: every
/// click goes straight to what is underneath.
/// </summary>
internal sealed class OverlayWindow : Window
{
    public static readonly Color Warning = Color.FromRgb(0xE0, 0x8A, 0x00);
    public static readonly Color Urgent = Color.FromRgb(0xC6, 0x28, 0x28);
    public static readonly Color Message = Color.FromRgb(0x1F, 0x4E, 0xA8);

    private readonly TextBlock text;
    private readonly Border box;
    private readonly Func<double> top;

    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolWindow = 0x80;
    private const int WsExNoActivate = 0x08000000;
    private static readonly nint HwndTopmost = -1;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpShowWindow = 0x0040;

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(nint hWnd, int index);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(nint hWnd, int index, int value);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(
        nint hWnd,
        nint after,
        int x,
        int y,
        int cx,
        int cy,
        uint flags);

    public OverlayWindow(double fontSize, Func<double> top)
    {
        this.top = top;

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        // Keeps the first Show from taking focus before the no-activate style applies.
        ShowActivated = false;
        Focusable = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;

        text = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = fontSize,
            FontWeight = FontWeights.Bold,
            FontFamily = new FontFamily("Segoe UI"),
            MaxWidth = Math.Min(900, SystemParameters.PrimaryScreenWidth - 120),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        };
        box = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(28, 12, 28, 12),
            BorderThickness = new Thickness(2),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)),
            Child = text,
            Effect = new DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 0,
                Opacity = 0.7,
            },
        };
        Content = box;

        // The extended style can only be changed once the window handle exists. SourceInitialized
        // fires after that but before the first show, so the pill is never briefly clickable.
        SourceInitialized += (_, _) => MakeClickThrough(new WindowInteropHelper(this).Handle);
    }

    /// <summary>Where the pill's bottom edge is, or null while it is hidden: the notice pill stacks under it.</summary>
    public double? Bottom => IsVisible ? Top + ActualHeight : null;

    /// <summary>The pill takes the colour it is given: amber, red, or blue.</summary>
    public void Show(string value, Color color)
    {
        text.Text = value;
        box.Background = new SolidColorBrush(color);

        if (!IsVisible)
        {
            Show();
        }

        // Force a measure pass so ActualWidth reflects the new text before centring. Otherwise the
        // pill is centred by the previous message's width.
        UpdateLayout();

        var width = SystemParameters.PrimaryScreenWidth;
        // Centred on the primary screen in device-independent units. For example, a width of 1920
        // and a pill 600 wide gives Left 660.
        Left = (width - ActualWidth) / 2;
        // The callback runs on every Show, so placement follows wherever the caller currently
        // wants the top.
        Top = top();

        // Reassert that it sits above other always-on-top windows.
        SetWindowPos(
            new WindowInteropHelper(this).Handle,
            HwndTopmost,
            0,
            0,
            0,
            0,
            SwpNoSize | SwpNoMove | SwpNoActivate | SwpShowWindow);
    }

    public void Dismiss()
    {
        if (IsVisible)
        {
            Hide();
        }
    }

    /// <summary>
    /// One chime: a soft one, or the loud one when it is urgent.
    /// </summary>
    public static void Chime(bool urgent)
    {
        try
        {
            (urgent ? Loud : Soft).Value.Play();
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or TimeoutException)
        {
            // A sound board with no output is not an error the owner should see.
        }
    }

    /// <summary>
    /// Each wave is built and loaded once, on its first chime, and then reused.
    /// </summary>
    private static readonly Lazy<SoundPlayer> Soft = new(() => Player(urgent: false));
    private static readonly Lazy<SoundPlayer> Loud = new(() => Player(urgent: true));

    private static SoundPlayer Player(bool urgent)
    {
        var player = new SoundPlayer(new MemoryStream(ChimeSound.Wave(urgent)));
        // Loading up front means Play reads an already-parsed sound.
        player.Load();
        return player;
    }

    /// <summary>
    /// Take the window's extended style to: transparent to the mouse (so a click passes through
    /// to what is underneath), never activated (so the pill never steals focus), and out
    /// of the alt-tab list.
    /// </summary>
    private static void MakeClickThrough(nint handle)
    {
        var existing = GetWindowLong(handle, GwlExStyle);
        // OR into the existing style so bits WPF already set are kept, such as the layered style
        // that AllowsTransparency relies on.
        SetWindowLong(handle, GwlExStyle, existing | WsExTransparent | WsExNoActivate | WsExToolWindow);
    }
}
