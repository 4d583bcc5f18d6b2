namespace Cafe.Agent.Core.Shell;

/// <summary>
/// One known game or tool: its executable name, what it can be called, its category and its arguments.
/// </summary>
public sealed record GameHint(string Exe, string Title, string Category, string Arguments);

/// <summary>A game or tool the scan found on a drive: title, category label, exe path, and arguments.</summary>
public sealed record FoundGame(string Title, string Category, string ExePath, string Arguments);
