namespace Cafe.Agent.Core;

/// <summary>The agent's machine-wide folders under %ProgramData%\CafeAgent.</summary>
public static class AgentPaths
{
    /// <summary>%ProgramData%\CafeAgent itself.</summary>
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CafeAgent");

    /// <summary>Downloaded agent packages (SYSTEM only).</summary>
    public static string Updates => Path.Combine(Root, "updates");

    /// <summary>Prepared client UI bundles, one folder per version (readable by users: the shell loads them).</summary>
    public static string Ui => Path.Combine(Root, "ui");

    /// <summary>The power action waiting for an agent update to finish.</summary>
    public static PendingPowerStore PendingPower() => new(Path.Combine(Updates, "pending-power.json"));
}
