namespace Cafe.Agent.Core.Shell;

/// <summary>The customer's own apps, as opposed to what Windows and the agent need to keep running.</summary>
public static class UserApps
{
    /// <summary>
    /// Process names (no .exe, any case) that are never the customer's to lose: the Windows shell
    /// and system processes, and WebView2's, which draws the agent's own screen.
    /// </summary>
    public static readonly IReadOnlySet<string> Keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "svchost",
        "fontdrvhost", "dwm", "explorer", "sihost", "taskhostw", "ctfmon", "conhost", "dllhost", "RuntimeBroker",
        "ShellExperienceHost", "StartMenuExperienceHost", "SearchHost", "SearchApp", "SearchIndexer",
        "TextInputHost", "LockApp", "ApplicationFrameHost", "SecurityHealthSystray", "SecurityHealthService",
        "audiodg", "spoolsv", "userinit", "LogonUI", "msedgewebview2",
    };
}
