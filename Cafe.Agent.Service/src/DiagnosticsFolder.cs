using Cafe.Agent.Core;

namespace Cafe.Agent.Service;

/// <summary>Where the workstation diagnostics (events.jsonl) are kept: %ProgramData%\CafeAgent\diagnostics.</summary>
public static class DiagnosticsFolder
{
    public static string Path { get; } = System.IO.Path.Combine(AgentPaths.Root, "diagnostics");
}
