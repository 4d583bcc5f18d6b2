namespace Cafe.Agent.Core;

/// <summary>
/// An agent update the control plane offers: the version, where to fetch the MSI, the SHA-256 it
/// must match, and optionally a LAN mirror to try before the URL.
/// </summary>
public sealed record UpdateOffer(string Version, string Url, string Sha256, string? MirrorUrl = null);

/// <summary>One recorded install attempt (attempt.json): version, how many so far, when, and in which boot.</summary>
public sealed record UpdateAttempt(string Version, int Count, DateTimeOffset At, DateTimeOffset? Boot);

/// <summary>The update server answered 429 or 503; <see cref="RetryAfter"/> is its Retry-After, if it gave one.</summary>
public sealed class UpdateServerBusyException(TimeSpan? retryAfter)
    : IOException("Update server busy" + (retryAfter is { } t ? $", retry after {t.TotalSeconds:0} s" : ""))
{
    public TimeSpan? RetryAfter { get; } = retryAfter;
}
