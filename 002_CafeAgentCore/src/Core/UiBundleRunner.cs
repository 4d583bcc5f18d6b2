using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Cafe.Agent.Core.Core;

/// <summary>
/// The platform side of client UI updates: given the swap rule and the bundle
/// store, it prepares the newest offer when it is safe and worthwhile, and keeps
/// track of which version is shown and which versions failed.
/// </summary>
public sealed class UiBundleRunner(
    UiUpdateCommandHandler offers, UiBundleStore store,
    Action<AgentMessage> publish, ILogger logger, TimeProvider? clock = null)
{
    /// <summary>The delay before an offer that was passed over is considered again.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The download bandwidth cap while something is playing, bytes a second.
    /// </summary>
    public const long PlayingBytesPerSecond = 2 << 20;

    private readonly TimeProvider time = clock ?? TimeProvider.System;
    private readonly HashSet<string> failed = [];
    private readonly Dictionary<string, DateTimeOffset> retryAt = [];
    private string? published;
    private string? previous;

    /// <summary>
    /// Records that a version showed itself unusable ("ui_state" with failed=true)
    /// and returns whether it was the one on screen — the only one to put back.
    /// </summary>
    public bool Failed(string version)
    {
        // The failed set is locked because failure reports may arrive on a thread other than the
        // one preparing bundles.
        lock (failed)
        {
            failed.Add(version);
            // Returns true only for the version currently published; a failure in a version not on
            // screen needs no rollback.
            return version == published;
        }
    }

    /// <summary>The version a failed=true "ui_state" names, or null.</summary>
    public static string? FailedVersion(AgentMessage message) =>
        message.Type == "ui_state"
        && message.Payload.TryGetProperty("failed", out var f)
        && f.ValueKind == JsonValueKind.True
        && message.Payload.TryGetProperty("version", out var v)
        && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
