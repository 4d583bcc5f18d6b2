namespace Cafe.Agent.Core.Shell;

/// Shell гарсан тухай олдвор: exit code + хэдий хугацаа ажиллаад гарсан.
public sealed record ShellExit(int ExitCode, TimeSpan Lifetime);
