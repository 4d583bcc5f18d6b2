namespace Cafe.Agent.Core.Shell;

/// <summary>Whether the control plane wants the client screen locked.</summary>
public sealed record ScreenInfo(bool Locked)
{
    public static readonly ScreenInfo Unlocked = new(false);
}

/// <summary>
/// An admin notice: its text, how long it shows, and an optional action. A notice with an action
/// is for the page alone, which can offer the action; the shell's own overlay shows only the others.
/// </summary>
public sealed record NoticeInfo(string Text, int Seconds, string? Action = null);

/// <summary>The time warning the shell shows as a session runs out; <see cref="Urgent"/> in its last minute.</summary>
public sealed record TimeWarningState(string Text, bool Urgent);

/// <summary>What a <c>.lnk</c> opens: its target, the arguments it passes, and the directory it opens it in.</summary>
public sealed record Shortcut(string Target, string Arguments, string WorkingDirectory);
