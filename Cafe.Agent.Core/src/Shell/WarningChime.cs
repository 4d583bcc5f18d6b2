namespace Cafe.Agent.Core.Shell;

/// <summary>
/// Decides when the agent sounds its chime for the time warning: on every move up between the levels none, countdown and urgent.
/// Pure change detector, so testable.
/// </summary>
public sealed class WarningChime
{
    private int level;

    /// <summary>
    /// True exactly when the warning level moves UP from the last observed one (none=0 &lt; countdown=1 &lt; urgent=2): staying at a level
    /// never chimes again, and a move down re-arms it for the next warning up.
    /// </summary>
    public bool Next(TimeWarningState? state)
    {
        // Any non-null state counts as at least countdown; the Urgent flag lifts it to 2.
        var next = state is null ? 0 : state.Urgent ? 2 : 1;
        // Going straight from none to urgent fires once, not twice.
        var fire = next > level;
        level = next;
        return fire;
    }
}
