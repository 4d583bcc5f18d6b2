using System.ComponentModel;
using System.Diagnostics;

namespace Cafe.Agent.Core;

/// <summary>One process as the device management page sees it.</summary>
public sealed record ProcessEntry(string Name, int Pid, int SessionId, long WorkingSetBytes);

/// <summary>Process tree access, behind a seam so device management stays hermetic in tests.</summary>
public interface IProcessTable
{
    IReadOnlyList<ProcessEntry> List();

    /// <summary>Kills one process; throws if it has already exited or cannot be killed.</summary>
    void Kill(int pid);
}

/// <summary>The real process tree.</summary>
public sealed class SystemProcessTable : IProcessTable
{
    public IReadOnlyList<ProcessEntry> List()
    {
        List<ProcessEntry> all = [];
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // Reading SessionId and WorkingSet64 can throw once the process has gone or
                    // access is denied; the catch below drops only that entry.
                    all.Add(new ProcessEntry(process.ProcessName, process.Id, process.SessionId,
                        process.WorkingSet64));
                }
                catch (Exception e) when (e is InvalidOperationException or Win32Exception)
                {
                    // Exited between the snapshot and the read — skip it.
                }
            }
        }

        return all;
    }

    public void Kill(int pid)
    {
        using Process process = Process.GetProcessById(pid);
        // Kill is asynchronous; the wait lets the following snapshot usually omit the process, but
        // after 3 seconds it proceeds regardless.
        process.Kill();
        process.WaitForExit(3000);
    }
}
