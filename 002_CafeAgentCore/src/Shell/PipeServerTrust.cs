using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Cafe.Agent.Core.Shell;

/// <summary>
/// Which process the shell accepts at the other end of the pipe. Any user may create a pipe of
/// that name, so in kiosk mode the shell talks only to a pipe served by the agent's own exe.
/// </summary>
public sealed class PipeServerTrust
{
    private readonly string exe;

    private PipeServerTrust(string exe) => this.exe = Path.GetFullPath(exe);

    /// <summary>Trusts a pipe only when its server process runs <paramref name="exe"/>.</summary>
    public static PipeServerTrust For(string exe) => new(exe);

    /// <summary>Whether the connected pipe's server process runs the trusted exe.</summary>
    [SupportedOSPlatform("windows")]
    public bool Allows(NamedPipeClientStream pipe)
    {
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var pid)) return false;
        // Limited query rights suffice for the image path and are granted on a SYSTEM service's
        // process, where reading its modules (Process.MainModule) is refused to a user.
        var process = OpenProcess(QueryLimitedInformation, false, pid);
        if (process == 0) return false;
        try
        {
            var path = new StringBuilder(1024);
            var size = path.Capacity;
            return QueryFullProcessImageName(process, 0, path, ref size)
                && string.Equals(Path.GetFullPath(path.ToString()), exe, StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            CloseHandle(process);
        }
    }

    private const uint QueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder path, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);
}
