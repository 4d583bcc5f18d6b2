using System.IO;
using System.Windows;

namespace Cafe.Agent.Shell;

/// <summary>The shell's WPF entry: one kiosk window, configured from the command line.</summary>
public sealed class App : Application
{
    /// <summary>
    /// The service installed beside the shell; in kiosk mode the shell talks only to a pipe served
    /// by this exe.
    /// </summary>
    public static string ServiceExe => Path.Combine(AppContext.BaseDirectory, "CafeAgent.Service.exe");

    [STAThread]
    public static void Main(string[] args)
    {
        var app = new App();
        var window = new MainWindow(ShellOptions.Parse(args, AppContext.BaseDirectory));
        // The overlays and the backdrop are windows too, created before this one: the process
        // lives exactly as long as the kiosk window.
        app.MainWindow = window;
        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
        app.Run(window);
    }
}
