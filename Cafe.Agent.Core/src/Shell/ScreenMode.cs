namespace Cafe.Agent.Core.Shell;

/// <summary>
/// Whether the shell shows its lock screen or the menu. Pure change detector, so testable: the
/// window re-applies its layout only when the mode really changes.
/// </summary>
public sealed class ScreenMode
{
    private bool applied;

    public bool Locked { get; private set; }

    /// <summary>
    /// Takes the wanted mode; true when the caller must apply it. The first call always applies,
    /// since nothing has been laid out yet.
    /// </summary>
    public bool Change(bool locked)
    {
        if (applied && locked == Locked) return false;
        applied = true;
        Locked = locked;
        return true;
    }
}
