namespace Cafe.Agent.Core.Shell;

/// <summary>A launched game as persisted by <see cref="FileRunningGamesStore"/>: its id, title and the processes tracked for it.</summary>
public sealed record SavedGame(long GameId, string Title, IReadOnlyList<ProcessRef> Processes);
