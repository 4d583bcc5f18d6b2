using System.Runtime.InteropServices;

namespace Cafe.Agent.Core.Shell;

public static partial class WindowsShortcuts
{
    /// <summary>The shell's link object (CLSID_ShellLink), created for each read and cast to its interfaces.</summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLinkObject
    {
    }
}
