using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.InteropServices;
using System.Text;
using Cafe.Agent.Core;
using Cafe.Agent.Core.Shell;
using Microsoft.Win32.SafeHandles;

namespace Cafe.Agent.Service;

/// <summary>
/// Starts the shell exe from the service (session 0) into the signed-in user's console session,
/// as that user, on the interactive desktop; with <c>--kiosk</c> while the appearance mode is
/// kiosk (<see cref="KioskLockdown"/>, read at each start).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsShellHost(string path) : IShellHost
{
    private const uint NoSession = 0xFFFFFFFF, CreateUnicodeEnvironment = 0x400, Infinite = 0xFFFFFFFF;
    private static readonly TimeSpan ShutdownWindow = TimeSpan.FromMinutes(5);

    // The session and profile of the last start, for describing its exit.
    private uint session = NoSession;
    private string? profile;

    public ShellProcess? Start()
    {
        var id = WTSGetActiveConsoleSessionId();
        // No token means nobody is signed in at the console (logon screen, or between users).
        if (id == NoSession || Running(id) || !WTSQueryUserToken(id, out var token)) return null;
        try
        {
            if (!CreateEnvironmentBlock(out var environment, token, false))
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "CreateEnvironmentBlock");
            try
            {
                var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(), Desktop = @"winsta0\default" };
                // CreateProcessAsUserW may write into the command line, so it gets a buffer of its own.
                var command = new StringBuilder($"\"{path}\"" + (KioskLockdown.Machine().Enabled ? " --kiosk" : ""));
                if (!CreateProcessAsUser(token, path, command, nint.Zero, nint.Zero, false, CreateUnicodeEnvironment,
                        environment, Path.GetDirectoryName(path), ref startup, out var process))
                    throw new Win32Exception(Marshal.GetLastPInvokeError(), "CreateProcessAsUser");
                CloseHandle(process.Thread);
                session = id;
                profile = ProfileFolder(token);
                var handle = new SafeProcessHandle(process.Process, ownsHandle: true);
                // A thread of its own for the shell's whole life, rather than a pool thread blocked for hours.
                return new ShellProcess(process.ProcessId,
                    Task.Factory.StartNew(() => WaitExit(handle), TaskCreationOptions.LongRunning));
            }
            finally { DestroyEnvironmentBlock(environment); }
        }
        finally { CloseHandle(token); }
    }

    /// <summary>
    /// Whether a shell already runs in the session: one that outlived a service restart has not
    /// reconnected to the new hub yet when the launcher first looks, and a second kiosk must not start.
    /// </summary>
    private bool Running(uint id)
    {
        var shells = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path));
        try { return shells.Any(shell => shell.SessionId == id); }
        finally { foreach (var shell in shells) shell.Dispose(); }
    }

    public ShellExitContext Context()
    {
        string? shutdownBy;
        try { shutdownBy = EventLogWorker.LastShutdownBy(ShutdownWindow); }
        catch (EventLogException) { shutdownBy = null; }
        return new ShellExitContext(TimeSpan.FromMilliseconds(Environment.TickCount64),
            LogonTime(session) is { } at ? DateTime.UtcNow - at : null, Games(), shutdownBy);
    }

    private static int WaitExit(SafeProcessHandle handle)
    {
        using (handle)
        {
            WaitForSingleObject(handle, Infinite);
            return GetExitCodeProcess(handle, out var code) ? (int)code : -1;
        }
    }

    /// <summary>The games the shell had running (its running-games.json in the user's profile) that are still alive.</summary>
    private IReadOnlyList<string> Games()
    {
        if (profile is null) return [];
        var file = Path.Combine(profile, "AppData", "Local", "CafeAgent", "running-games.json");
        try
        {
            return File.Exists(file) ? ShellExitContext.LiveGames(File.ReadAllText(file), Alive) : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    // Pid and start time both match, since pids are reused.
    private static bool Alive(ProcessRef game)
    {
        try
        {
            using var process = Process.GetProcessById(game.Pid);
            return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == game.StartTicks;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception) { return false; }
    }

    private static DateTime? LogonTime(uint id)
    {
        if (id == NoSession || !WTSQuerySessionInformation(nint.Zero, id, WtsSessionInfo, out var buffer, out _))
            return null;
        try
        {
            var info = Marshal.PtrToStructure<WtsInfo>(buffer);
            return info.LogonTime > 0 ? DateTime.FromFileTimeUtc(info.LogonTime) : null;
        }
        finally { WTSFreeMemory(buffer); }
    }

    private static string? ProfileFolder(nint token)
    {
        var size = 260;
        var folder = new StringBuilder(size);
        return GetUserProfileDirectory(token, folder, ref size) ? folder.ToString() : null;
    }

    private const int WtsSessionInfo = 24;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2Size;
        public nint Reserved2, StdInput, StdOutput, StdError;
    }

    private struct ProcessInformation
    {
        public nint Process, Thread;
        public int ProcessId, ThreadId;
    }

    /// <summary>WTSINFOW; only LogonTime is read, the rest is there for the layout.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WtsInfo
    {
        public int State;
        public uint SessionId, IncomingBytes, OutgoingBytes, IncomingFrames, OutgoingFrames,
            IncomingCompressedBytes, OutgoingCompressedBytes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string WinStationName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string Domain;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)] public string UserName;
        public long ConnectTime, DisconnectTime, LastInputTime, LogonTime, CurrentTime;
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint session, out nint token);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW")]
    private static extern bool WTSQuerySessionInformation(nint server, uint session, int infoClass, out nint buffer,
        out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint environment);

    [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetUserProfileDirectoryW")]
    private static extern bool GetUserProfileDirectory(nint token, StringBuilder folder, ref int size);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
    private static extern bool CreateProcessAsUser(nint token, string application, StringBuilder commandLine,
        nint processAttributes, nint threadAttributes, bool inheritHandles, uint flags, nint environment,
        string? directory, ref StartupInfo startup, out ProcessInformation process);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(SafeProcessHandle handle, out uint code);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);
}
