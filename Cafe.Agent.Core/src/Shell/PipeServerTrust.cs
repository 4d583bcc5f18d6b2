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
    public bool Allows(NamedPipeClientStream pipe) =>
        GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var pid)
        && ImagePath(pid) is { } image
        && DevicePath(exe) is { } expected
        && string.Equals(image, expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The process's image path as the kernel names it (<c>\Device\HarddiskVolumeN\…</c>). Read from
    /// the process table by id, because the agent runs as SYSTEM and a user may not open its
    /// process at all, not even for a limited query.
    /// </summary>
    private static string? ImagePath(uint pid)
    {
        const int Chars = 1024;
        var buffer = Marshal.AllocHGlobal(Chars * sizeof(char));
        try
        {
            var info = new ProcessIdInformation { ProcessId = (nint)pid, MaximumLength = Chars * sizeof(char), Buffer = buffer };
            return NtQuerySystemInformation(SystemProcessIdInformation, ref info, Marshal.SizeOf<ProcessIdInformation>(), 0) == 0
                ? Marshal.PtrToStringUni(buffer, info.Length / sizeof(char))
                : null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary><paramref name="path"/> (<c>C:\…</c>) with its drive in the kernel's form, to compare with <see cref="ImagePath"/>.</summary>
    private static string? DevicePath(string path)
    {
        var device = new StringBuilder(260);
        return path.Length > 2 && path[1] == ':' && QueryDosDevice(path[..2], device, device.Capacity) != 0
            ? device + path[2..]
            : null;
    }

    private const int SystemProcessIdInformation = 0x58;

    /// <summary>SYSTEM_PROCESS_ID_INFORMATION: the process id and a UNICODE_STRING over the caller's buffer.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessIdInformation
    {
        public nint ProcessId;
        public ushort Length;
        public ushort MaximumLength;
        public nint Buffer;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafeHandle pipe, out uint processId);

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int infoClass, ref ProcessIdInformation info, int length, nint returnLength);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryDosDeviceW")]
    private static extern int QueryDosDevice(string device, StringBuilder target, int max);
}
