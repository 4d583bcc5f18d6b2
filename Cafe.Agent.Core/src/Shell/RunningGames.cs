namespace Cafe.Agent.Core.Shell;

/// <summary>
/// How a launched game is run and observed. Platform work (process groups and jobs, windows) lives behind this —
/// the loop stays platform-neutral and is covered by fakes.
/// </summary>
public interface IGameProcesses
{
    /// <summary>Start `game`; the handle identifies the launch (a small monotonic int).</summary>
    int Start(GameEntry game);

    /// <summary>
    /// False for unknown or released handles; true while any process of the launch remains.
    /// </summary>
    bool IsAlive(int launch);

    /// <summary>Bring the launch's window to the foreground (restoring it if minimized). False when the agent can't —
    /// no window yet, the launch is gone, or the platform didn't allow it.</summary>
    bool Focus(int launch);

    /// <summary>Minimize the launch's visible windows. True when one of them was in front when it happened.</summary>
    bool Minimize(int launch);

    /// <summary>Terminate the launch's whole group of processes (root and descendants).</summary>
    void Terminate(int launch);

    /// <summary>Release handles kept for a finished launch — the process reference and its group/job. No-op for unknown or already-released handles.</summary>
    void Release(int launch);

    /// <summary>Identities of the launch's current process tree (root plus whatever it has spawned), for running-set reports.</summary>
    IReadOnlyList<ProcessRef> Snapshot(int launch);

    /// <summary>Re-adopt processes reported by a previous set (an agent restart): a launch handle for the ones still alive —
    /// matching pid *and* start time — or `null` when none are.</summary>
    int? Adopt(IReadOnlyList<ProcessRef> processes);
}

/// <summary>
/// Save takes the whole list each time rather than a change.
/// </summary>
public interface IRunningGamesStore
{
    IReadOnlyList<SavedGame> Load();
    void Save(IReadOnlyList<SavedGame> games);
}
