namespace Cafe.Agent.Core.Shell;

/// <summary>
/// A tracked process of a running game: pid plus start time, since pids are recycled.
/// </summary>
public sealed record ProcessRef(int Pid, long StartTicks);
