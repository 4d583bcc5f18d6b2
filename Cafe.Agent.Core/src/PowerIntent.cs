namespace Cafe.Agent.Core;

/// <summary>
/// Records that the machine is about to go down on purpose (an announced
/// shutdown or restart), so the silence that follows is not taken for a
/// failure. The window opens Lead before the announced time and closes
/// Grace after it.
/// </summary>
public sealed class PowerIntent
{
    public static readonly TimeSpan Lead = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(45);

    private readonly TimeProvider time;
    private readonly Lock gate = new();
    /// <summary>
    /// MinValue for both means no window, so Expected stays false until the first announcement.
    /// </summary>
    private DateTimeOffset from = DateTimeOffset.MinValue;
    private DateTimeOffset until = DateTimeOffset.MinValue;

    public PowerIntent(TimeProvider? clock = null) => time = clock ?? TimeProvider.System;

    /// <summary>
    /// Announced just after the action was handed to the OS. The window
    /// opens Lead before the announced shutdown time and stays open Grace
    /// after it.
    /// </summary>
    public void Announce(TimeSpan delay)
    {
        DateTimeOffset now = time.GetUtcNow();
        lock (gate)
        {
            // An announcement inside a still open window does not move it.
            if (now < until)
            {
                return;
            }

            // Short delays open the window at once. With delay 10s: from = now+8s, until =
            // now+55s; with delay 1s: from = now, until = now+46s.
            from = delay > Lead ? now + delay - Lead : now;
            until = now + delay + Grace;
        }
    }

    /// <summary>Whether now is inside an announced shutdown/restart window.</summary>
    public bool Expected
    {
        get
        {
            DateTimeOffset now = time.GetUtcNow();
            lock (gate)
            {
                // Both bounds are read under the same lock, so a concurrent Announce cannot expose
                // a from of one window paired with the until of another.
                return now >= from && now < until;
            }
        }
    }
}

/// <summary>
/// Wraps an IPowerControl and announces a PowerIntent after each shutdown
/// or restart has been handed on.
/// </summary>
public sealed class AnnouncingPowerControl(IPowerControl inner, PowerIntent intent) : IPowerControl
{
    public void Shutdown(TimeSpan delay)
    {
        // Announce only after the hand-off succeeds; if inner throws, no window opens and the
        // later silence still counts as a failure.
        inner.Shutdown(delay);
        intent.Announce(delay);
    }

    public void Reboot(TimeSpan delay)
    {
        inner.Reboot(delay);
        intent.Announce(delay);
    }
}
