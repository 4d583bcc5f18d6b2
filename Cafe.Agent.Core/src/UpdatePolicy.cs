using System.Diagnostics.CodeAnalysis;

namespace Cafe.Agent.Core;

/// <summary>Whether an agent update offer is worth preparing and installing.</summary>
public static class UpdatePolicy
{
    /// <summary>
    /// Install attempts at one version per boot. A package that keeps failing must not have the
    /// machine retrying msiexec all day; the next boot gets a fresh count.
    /// </summary>
    public const int MaxAttempts = 3;

    /// <summary>
    /// An offer newer than <paramref name="currentVersion"/>, not yet tried
    /// <see cref="MaxAttempts"/> times this boot. A successful install restarts the service at the
    /// new version, so every attempt counted here is one that did not take.
    /// </summary>
    public static bool ShouldPrepare(string currentVersion, [NotNullWhen(true)] UpdateOffer? offer,
        UpdateAttempt? lastAttempt) =>
        offer is not null
        && AgentVersion.Compare(offer.Version, currentVersion) > 0
        && !(lastAttempt is { } attempt && attempt.Version == offer.Version && attempt.Count >= MaxAttempts);
}
