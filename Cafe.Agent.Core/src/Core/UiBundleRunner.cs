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

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// One pass: puts the previous bundle back when the shown one failed, then prepares the
    /// offered bundle — unless it is shown already, failed, or waiting out <see cref="RetryAfter"/>
    /// — and publishes it to the shell as the <c>ui_bundle</c> state.
    /// </summary>
    public async Task TickAsync(bool sessionActive, CancellationToken ct)
    {
        Rollback();
        var offer = offers.Offer;
        var now = time.GetUtcNow();
        lock (failed)
        {
            if (offer is null || offer.Version == published || failed.Contains(offer.Version)
                || retryAt.TryGetValue(offer.Version, out var at) && now < at)
                return;
        }

        string folder;
        try
        {
            // Throttled while someone plays, so the download never competes with the game.
            folder = await store.PrepareAsync(offer, ct, sessionActive ? PlayingBytesPerSecond : null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException
                                       or UnauthorizedAccessException or OperationCanceledException)
        {
            // A bad build or an unreachable server is not asked again at every tick; counted from
            // the failure, since a download may run for minutes before it fails.
            retryAt[offer.Version] = time.GetUtcNow() + RetryAfter;
            logger.LogWarning("Client UI bundle {Version} not prepared: {Message}", offer.Version, ex.Message);
            return;
        }

        lock (failed)
        {
            // Failed while it was being prepared: never offered.
            if (failed.Contains(offer.Version)) return;
            previous = published;
            published = offer.Version;
        }
        Publish(folder, offer.Version);
        store.Prune([.. new[] { published, previous }.OfType<string>()]);
    }

    /// <summary>
    /// After the shown bundle failed, the previous one — if still ready and not failed itself —
    /// is published again; the worker has already withdrawn the failed one's state.
    /// </summary>
    private void Rollback()
    {
        string? folder, back;
        lock (failed)
        {
            if (published is null || !failed.Contains(published)) return;
            folder = previous is not null && !failed.Contains(previous) ? store.Ready(previous) : null;
            back = published = folder is null ? null : previous;
            previous = null;
        }
        if (folder is null) return;
        logger.LogWarning("Client UI bundle {Version} put back", back);
        Publish(folder, back!);
    }

    private void Publish(string folder, string version) =>
        publish(new AgentMessage("ui_bundle", JsonSerializer.SerializeToElement(new { folder, version }, Json)));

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
