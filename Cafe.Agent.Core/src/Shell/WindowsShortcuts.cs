/*
 * Resolves a .lnk file to its target path, arguments and working directory. It loads the file into
 * the shell link COM object through IPersistFile, then reads those fields back through
 * IShellLinkW. Read returns null when the file does not exist, when the target comes back empty,
 * or when loading or a call throws one of the four caught exception types. Once the COM object has
 * been created, it is released on every way out of Read.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Cafe.Agent.Core.Shell;

/// <summary>
/// Reading a `.lnk` through the shell's own answer (`IShellLink`): the path the Start menu would open,
/// the arguments it would pass, and the directory it would open it in.
/// </summary>
[SupportedOSPlatform("windows")]
public static partial class WindowsShortcuts
{
    /// <summary>
    /// These are the sizes in characters handed to the shell for each StringBuilder: MaxPath for
    /// the target and directory, MaxArguments for the arguments.
    /// </summary>
    private const int MaxPath = 260;
    private const int MaxArguments = 1024;

    public static Shortcut? Read(string path)
    {
        if (!File.Exists(path)) return null;
        // This is declared outside the try so that finally can release the object even when Load,
        // a cast or a getter throws after creation.
        object? raw = null;
        try
        {
            raw = new ShellLinkObject();
            ((global::System.Runtime.InteropServices.ComTypes.IPersistFile)raw).Load(path, 0);
            // The same COM object is cast to both interfaces. If it did not support one, the
            // InvalidCastException would be caught below and Read would return null.
            var link = (IShellLinkW)raw;
            var target = new StringBuilder(MaxPath);
            // No find-data buffer and no flags are passed, because only the path string is wanted
            // here.
            link.GetPath(target, target.Capacity, nint.Zero, 0);
            var arguments = new StringBuilder(MaxArguments);
            link.GetArguments(arguments, arguments.Capacity);
            var directory = new StringBuilder(MaxPath);
            link.GetWorkingDirectory(directory, directory.Capacity);
            // An empty target yields null, the same as a missing file, so callers only get a
            // Shortcut when a path was actually read.
            return target.Length == 0 ? null : new Shortcut(target.ToString(), arguments.ToString(), directory.ToString());
        }
        catch (Exception e) when (e is COMException or UnauthorizedAccessException or IOException or InvalidCastException)
        {
            return null;
        }
        finally
        {
            // This drops the runtime wrapper's references at once instead of leaving the COM
            // object alive until finalization.
            if (raw != null) Marshal.FinalReleaseComObject(raw);
        }
    }

    /// <summary>`IShellLinkW` (shobjidl). The vtable needs every method in declaration order, so all are declared
    /// even though only three are called above.</summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, nint findData, uint flags);
        void GetIDList(out nint idList);
        void SetIDList(nint idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int size);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int size);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int size, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, uint reserved);
        void Resolve(nint hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
