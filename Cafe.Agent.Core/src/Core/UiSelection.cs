namespace Cafe.Agent.Core.Core;

/// <summary>
/// The rule deciding WHICH bundle a client should show and WHEN the swap happens
/// — pure, so every decision that can end a user's session is tested without a
/// machine.
/// </summary>
public static class UiSelection
{
    /// <summary>Grace after client start in which the swap is always taken: the user has not used the machine yet.</summary>
    public static readonly TimeSpan StartWindow = TimeSpan.FromSeconds(15);

    /// <summary>Desktop idle — with no session and the screen locked — before a swap may proceed.</summary>
    public static readonly TimeSpan IdleBeforeSwap = TimeSpan.FromSeconds(30);

    /// <summary>How long a new build gets to announce it reached its first screen.</summary>
    public static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Whether the agent can use the bundle: no compatibility floor, or an agent
    /// at least as new as the floor.
    /// </summary>
    public static bool Compatible(UiVersionInfo ui, string agentVersion)
        => string.IsNullOrEmpty(ui.MinAgent) || AgentVersion.Compare(agentVersion, ui.MinAgent) >= 0;

    /// <summary>
    /// Whether a swap to the bundle should happen at all: strictly newer, usable
    /// here, and not banned.
    /// </summary>
    public static bool ShouldSwap(long current, UiVersionInfo candidate, string agentVersion,
        ISet<long> banned) =>
        candidate.Version > current
        && Compatible(candidate, agentVersion)
        && !banned.Contains(candidate.Version);

    /// <summary>
    /// Whether the swap may proceed right now: inside the start window everywhere,
    /// otherwise only on an empty desktop — locked, sessionless, idle enough — so
    /// an updating UI never takes a screen out from under a running session.
    /// </summary>
    public static bool SafeToSwap(bool locked, bool sessionActive, TimeSpan idle, TimeSpan sinceStart) =>
        sinceStart < StartWindow || (locked && !sessionActive && idle >= IdleBeforeSwap);
}
