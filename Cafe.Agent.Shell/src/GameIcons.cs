using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Cafe.Agent.Core.Shell;

namespace Cafe.Agent.Shell;

/// <summary>The icon of a game's executable, for games the café sent no icon for.</summary>
[SupportedOSPlatform("windows")]
public static class GameIcons
{
    private const uint ShgfiIcon = 0x100, ShgfiLargeIcon = 0x0;

    /// <summary>
    /// The file's large shell icon as a <c>data:image/png;base64,…</c> URL: an exe's own icon, a
    /// .bat's that of its file type. Null when there is none or it would exceed
    /// <see cref="GameLibrary.MaxIconBase64"/>.
    /// </summary>
    public static string? DataUrl(string path)
    {
        var info = new ShFileInfo();
        if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<ShFileInfo>(), ShgfiIcon | ShgfiLargeIcon) == 0
            || info.Icon == nint.Zero) return null;
        try
        {
            var image = Imaging.CreateBitmapSourceFromHIcon(info.Icon, Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var png = new MemoryStream();
            encoder.Save(png);
            var base64 = Convert.ToBase64String(png.GetBuffer(), 0, (int)png.Length);
            return base64.Length <= GameLibrary.MaxIconBase64 ? "data:image/png;base64," + base64 : null;
        }
        catch (Exception e) when (e is COMException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
        finally
        {
            // The shell hands over its own copy of the icon, which is ours to free.
            DestroyIcon(info.Icon);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public nint Icon;
        public int IconIndex;
        public uint Attributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string TypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfo(string path, uint attributes, ref ShFileInfo info, uint size, uint flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);
}
