using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Cafe.Agent.Core.Shell;

/// <summary>
/// Windows game launches, backed by kernel job objects so "the game's process tree" is a real thing: `TerminateJobObject`
/// ends the root and every child it spawned (update.exe, launcher helpers); the job's active process count then
/// reports that the whole tree is gone. A fresh process is assigned to its job right after spawn — the small window
/// before it gets to launch anything is tolerable for what the job is for, and the alternative (`CREATE_SUSPENDED` plus
/// `ResumeThread`) isn't exposed by BCL.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsGameProcesses : IGameProcesses {
    /// <summary>
    /// Keyed by the handle from `next`; an entry stays here until Release removes it, so Terminate
    /// alone never forgets a launch.
    /// </summary>
    private readonly Dictionary<int, Launched> launches = new();
    /// <summary>
    /// Pre-incremented before use, so the first handle is 1 and handles are not reused while the
    /// agent runs.
    /// </summary>
    private int next;

    /// <summary>
    /// Job is zero when no job could be used. Adopted is empty for fresh starts; for adopted
    /// launches Process is Adopted[0].
    /// </summary>
    private sealed record Launched(nint Job, Process Process, IReadOnlyList<Process> Adopted);

    // ERROR_ELEVATION_REQUIRED: the game's manifest asks for admin. The launch is retried with RunAsInvoker so it starts
    // unelevated through the ordinary path, where the job handle stays ours to assign and to close.
    private const int ErrorElevationRequired = 740;

    public int Start(GameEntry game)
    {
        // A missing target throws before the job exists, so there is no handle to close on this
        // path.
        game = GameTargets.Resolve(game, WindowsShortcuts.Read)
            ?? throw new InvalidOperationException("Shortcut has no .exe/.bat target: " + game.ExePath);
        // Created before the launch so the new process can be assigned the moment it exists.
        var job = CreateJobObject(nint.Zero, null);
        if (job == nint.Zero) throw new Win32Exception(Marshal.GetLastPInvokeError(), "CreateJobObject");
        Process process;
        // The outer catch also covers non-elevation failures and a failed retry, so the job handle
        // never leaks.
        try
        {
            try
            {
                process = Launch(game, runAsInvoker: false);
            }
            catch (Win32Exception e) when (e.NativeErrorCode == ErrorElevationRequired)
            {
                process = Launch(game, runAsInvoker: true);
            }
        }
        catch
        {
            CloseHandle(job);
            throw;
        }
        // When assignment fails the launch is still kept, without a job; IsAlive, Pids and
        // Terminate then fall back to the root process alone.
        if (!AssignProcessToJobObject(job, process.Handle)) { CloseHandle(job); job = nint.Zero; }
        // A handle is issued only after a successful launch.
        var id = ++next;
        launches[id] = new Launched(job, process, Array.Empty<Process>());
        return id;
    }

    /// <summary>
    /// How a launched target is started. The target itself when it's directly runnable (.exe), or cmd.exe when it isn't
    /// (.bat) — launchers and batch wrappers are common, so the pair is handled here rather than leaking
    /// "UseShellExecute or not" to callers.
    /// </summary>
    public static ProcessStartInfo StartInfoFor(GameEntry game)
    {
        // Case-insensitive suffix test; every other target is started directly.
        var viaCmd = game.ExePath.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);
        var args = game.Arguments ?? "";
        // Example: run.bat with "-x" gives /c ""run.bat" -x". cmd /c drops the outer quote pair,
        // so the path keeps its own quotes even with spaces. The working directory falls back to
        // the target's folder, then to "".
        return new ProcessStartInfo(viaCmd ? "cmd.exe" : game.ExePath)
        {
            Arguments = viaCmd ? $"/c \"\"{game.ExePath}\"{(args == "" ? "" : " " + args)}\"" : args,
            WorkingDirectory = game.WorkingDirectory ?? Path.GetDirectoryName(game.ExePath) ?? "",
            UseShellExecute = false,
            CreateNoWindow = viaCmd,
        };
    }

    private static Process Launch(GameEntry game, bool runAsInvoker)
    {
        var start = StartInfoFor(game);
        // Only on the retry; it affects the child's environment, not the agent's.
        if (runAsInvoker) start.Environment["__COMPAT_LAYER"] = "RunAsInvoker";
        return Process.Start(start) ?? throw new InvalidOperationException("Could not start " + game.ExePath);
    }

    /// <summary>
    /// Unknown handles give an empty list. Start times are UTC ticks, the same form Adopt compares.
    /// </summary>
    public IReadOnlyList<ProcessRef> Snapshot(int launch)
    {
        if (!launches.TryGetValue(launch, out var entry)) return Array.Empty<ProcessRef>();
        var pids = Pids(entry);
        // Adopted processes are added by id because they may sit outside the job.
        foreach (var adopted in entry.Adopted) pids.Add((uint)adopted.Id);
        var refs = new List<ProcessRef>();
        foreach (var pid in pids)
        {
            // A process that exits or denies access between listing and lookup is skipped.
            try
            {
                using var process = Process.GetProcessById((int)pid);
                refs.Add(new ProcessRef((int)pid, process.StartTime.ToUniversalTime().Ticks));
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception) { }
        }
        return refs;
    }

    /// <summary>
    /// Both pid and start time must match, so a reused pid is not taken for the old game. Processes
    /// that don't match are disposed; kept ones belong to the entry until Release.
    /// </summary>
    public int? Adopt(IReadOnlyList<ProcessRef> processes)
    {
        var alive = new List<Process>();
        foreach (var r in processes)
        {
            try
            {
                var p = Process.GetProcessById(r.Pid);
                if (!p.HasExited && p.StartTime.ToUniversalTime().Ticks == r.StartTicks) alive.Add(p);
                else p.Dispose();
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception) { }
        }
        if (alive.Count == 0) return null;
        // Best effort: put the adopted processes under a job too, so Terminate still has something to act on.
        var job = CreateJobObject(nint.Zero, null);
        // The call comes before `|| any`, so every process gets an assignment attempt. The job is
        // kept if at least one succeeded.
        if (job != nint.Zero && !alive.Aggregate(false, (any, p) => AssignProcessToJobObject(job, p.Handle) || any))
        {
            CloseHandle(job);
            job = nint.Zero;
        }

        var id = ++next;
        // The first live process stands in as root, in the caller's order.
        launches[id] = new Launched(job, alive[0], alive);
        return id;
    }

    public bool IsAlive(int launch)
    {
        if (!launches.TryGetValue(launch, out var entry)) return false;
        // Adopted processes are checked first because they may not be in the job.
        if (entry.Adopted.Any(p => !p.HasExited)) return true;
        // Without a job, only the root's exit counts.
        if (entry.Job == nint.Zero) return !entry.Process.HasExited;
        // "Are there any processes left" is the question, not "any pid ever seen".
        if (!QueryInformationJobObject(entry.Job, JobObjectBasicAccountingInformation, out var accounting, Marshal.SizeOf<BasicAccounting>(), nint.Zero))
            return !entry.Process.HasExited;
        // Counts current members, so the answer turns false once the last descendant ends, even if
        // the root ended earlier.
        return accounting.ActiveProcesses != 0;
    }

    // `SetForegroundWindow` only succeeds when Windows lets this process hand out the foreground, and the window has to
    // exist: a game that hasn't finished creating its window (or one parked in the tray) can't be focused.
    public bool Focus(int launch)
    {
        if (!launches.TryGetValue(launch, out var entry)) return false;
        var pids = Pids(entry);
        nint target = nint.Zero;
        // The callback returns false to stop enumeration; the lambda only needs to live for this
        // synchronous call.
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out var pid);
            // Only visible, unowned top-level windows count, so dialogs and tool windows owned by
            // another window are passed over.
            if (pids.Contains(pid) && IsWindowVisible(hwnd) && GetWindow(hwnd, GwOwner) == nint.Zero)
            {
                target = hwnd;
                return false;   // first hit is enough
            }
            return true;
        }, nint.Zero);
        if (target == nint.Zero) return false;
        // A minimized window is restored first, or it would gain focus while still minimized.
        if (IsIconic(target)) ShowWindow(target, SwRestore);
        return SetForegroundWindow(target);
    }

    // Minimizes every visible top-level window of the launch; true when one of them was the foreground window.
    public bool Minimize(int launch)
    {
        if (!launches.TryGetValue(launch, out var entry)) return false;
        var pids = Pids(entry);
        var foreground = GetForegroundWindow();
        var front = false;
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out var pid);
            if (pids.Contains(pid) && IsWindowVisible(hwnd) && GetWindow(hwnd, GwOwner) == nint.Zero)
            {
                // Compared against the foreground window captured before any window was minimized.
                front |= hwnd == foreground;
                // Async, so a hung game window cannot stall the enumeration.
                ShowWindowAsync(hwnd, SwMinimize);
            }
            return true;
        }, nint.Zero);
        return front;
    }

    public void Terminate(int launch)
    {
        if (!launches.TryGetValue(launch, out var entry)) return;
        if (entry.Job != nint.Zero)
        {
            // Every process in the job ends with exit code 1.
            TerminateJobObject(entry.Job, 1);
            if (entry.Adopted.Count == 0) return;   // nothing adopted: the job covers the whole tree
        }
        // Used when there is no job, or for adopted processes. Kill errors for processes that are
        // already gone are ignored.
        foreach (var process in entry.Adopted.Count > 0 ? entry.Adopted : new[] { entry.Process })
        {
            try { process.Kill(entireProcessTree: true); }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
        }
    }

    public void Release(int launch)
    {
        // Removal makes a second Release a no-op.
        if (!launches.Remove(launch, out var entry)) return;
        if (entry.Job != nint.Zero) CloseHandle(entry.Job);
        entry.Process.Dispose();
        foreach (var adopted in entry.Adopted) adopted.Dispose();
    }

    /// <summary>Root pid, adopted pids, plus everything currently in the launch's job (the root and adopted processes
    /// are added themselves, since assignment may have failed).</summary>
    private static HashSet<uint> Pids(Launched l)
    {
        // The root is always included, even when there is no job or assignment failed.
        var pids = new HashSet<uint> { (uint)l.Process.Id };
        foreach (var adopted in l.Adopted) pids.Add((uint)adopted.Id);
        if (l.Job == nint.Zero) return pids;
        // Example: on 64-bit the buffer is 8 + 256 × 8 = 2056 bytes. Ids beyond 256 are not read.
        const int max = 256;
        var length = 8 + max * nint.Size;   // two DWORDs, then the pid list
        var buffer = Marshal.AllocHGlobal(length);
        try
        {
            if (QueryInformationJobObject(l.Job, JobObjectBasicProcessIdList, buffer, length, nint.Zero))
            {
                // The second DWORD is the count of ids actually written to the list.
                var assigned = Marshal.ReadInt32(buffer, 4);
                for (var i = 0; i < Math.Min(assigned, max); i++)
                    pids.Add((uint)Marshal.ReadIntPtr(buffer, 8 + i * nint.Size));
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
        return pids;
    }

    private const int JobObjectBasicAccountingInformation = 1;
    private const int JobObjectBasicProcessIdList = 3;
    private const uint GwOwner = 4;
    private const int SwRestore = 9;
    private const int SwMinimize = 6;

    /// <summary>JOBOBJECT_BASIC_ACCOUNTING_INFORMATION, for when we need to know there are **no** processes left in the tree.</summary>
    private struct BasicAccounting
    {
        /// <summary>
        /// Field order and sizes must match the native struct; IsAlive reads ActiveProcesses.
        /// </summary>
        public long TotalUserTime, TotalKernelTime, ThisPeriodTotalUserTime, ThisPeriodTotalKernelTime;
        public uint TotalPageFaultCount, TotalProcesses, ActiveProcesses, TotalTerminatedProcesses;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateJobObject(nint attributes, string? name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(nint job, nint process);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool QueryInformationJobObject(nint job, int infoClass, out BasicAccounting info, int length, nint returnLength);

    /// <summary>
    /// Overload for the variable-length pid list, which is read from a raw buffer.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool QueryInformationJobObject(nint job, int infoClass, nint buffer, int length, nint returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateJobObject(nint job, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    private delegate bool EnumWindowsProc(nint hwnd, nint param);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint param);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hwnd, uint command);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(nint hwnd, int command);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
}
