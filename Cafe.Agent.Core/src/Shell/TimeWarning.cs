namespace Cafe.Agent.Core.Shell;

/// <summary>
/// The warning the shell shows as a session's time runs out: a countdown in its last minutes,
/// urgent in the last minute. Pure, so testable.
/// </summary>
public static class TimeWarning
{
    /// <summary>The countdown starts this long before the end.</summary>
    private static readonly TimeSpan CountdownFrom = TimeSpan.FromMinutes(5);
    /// <summary>The warning turns urgent this long before the end.</summary>
    private static readonly TimeSpan UrgentFrom = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The warning for <paramref name="session"/> <paramref name="elapsed"/> after it was received,
    /// or null: no time limit, paused, inactive, or more than <see cref="CountdownFrom"/> left.
    /// </summary>
    public static TimeWarningState? Evaluate(SessionInfo session, TimeSpan elapsed)
    {
        // After counts nothing down for a paused or inactive session; those never warn.
        if (!session.Unlocks || session.After(elapsed).LeftSeconds is not { } left) return null;
        var remaining = TimeSpan.FromSeconds(left);
        if (remaining > CountdownFrom) return null;
        if (remaining > UrgentFrom)
            return new($"Таны хугацаа дуусахад {(int)remaining.TotalMinutes}:{remaining.Seconds:00} үлдлээ", false);
        // At zero it stays urgent until the control plane (or the local expiry cue) locks the screen.
        return new($"Таны хугацаа {left} секундын дараа дуусна! Ажлаа хадгална уу.", true);
    }
}
