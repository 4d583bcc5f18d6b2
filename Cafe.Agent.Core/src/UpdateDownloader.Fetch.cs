namespace Cafe.Agent.Core;

public sealed partial class UpdateDownloader
{
    /// <summary>
    /// The fetch policy around one transfer. A LAN mirror named by the offer goes first, unless
    /// it has answered busy for this version for longer than <see cref="MirrorBusyLimit"/>; a
    /// mirror that cannot be reached or serves the wrong bytes gives way to the offer's URL at
    /// once. A busy answer defers the next attempt by the server's Retry-After, any other failure
    /// by a random 5–15 minutes, so a fleet of machines does not retry in step.
    /// </summary>
    private async Task<string> FetchAsync(UpdateOffer offer, long? maxBytesPerSecond, CancellationToken ct)
    {
        var now = time.GetUtcNow();
        try
        {
            if (offer.MirrorUrl is { Length: > 0 } mirror
                && (mirrorBusy is not { } busy || busy.Version != offer.Version || now - busy.Since < MirrorBusyLimit))
            {
                try
                {
                    var file = await FetchOnceAsync(offer, mirror, maxBytesPerSecond, MirrorQueueTimeout,
                        MirrorIdleTimeout, ct);
                    mirrorBusy = null;
                    LastSource = mirror;
                    return file;
                }
                catch (UpdateServerBusyException e)
                {
                    // Read after the answer: a mirror's queue may have held the request for minutes.
                    var at = time.GetUtcNow();
                    // The busy spell keeps its start across answers, so the limit counts from the
                    // first one.
                    var since = mirrorBusy is { } earlier && earlier.Version == offer.Version ? earlier.Since : at;
                    mirrorBusy = new MirrorBusy(offer.Version, since,
                        at + Clamp(e.RetryAfter ?? MirrorBusyRetry, MirrorBusyRetry, FailureRetryMax));
                    retryAt = mirrorBusy.RetryAt;
                    throw;
                }
                catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException
                                          && !ct.IsCancellationRequested)
                {
                    // A stale or broken mirror copy must not hold the update back: the URL is the source.
                    _logger.LogWarning("Agent update {Version}: mirror failed ({Message}), using the server",
                        offer.Version, e.Message);
                }
            }

            var fetched = await FetchOnceAsync(offer, offer.Url, maxBytesPerSecond, IdleTimeout, IdleTimeout, ct);
            LastSource = offer.Url;
            return fetched;
        }
        catch (UpdateServerBusyException e)
        {
            // A busy mirror has already set the deferral; the clock is read after the transfer,
            // which may have run for a long while before it failed.
            var at = time.GetUtcNow();
            if (retryAt <= at)
            {
                retryAt = at + Clamp(e.RetryAfter ?? BusyRetry, MirrorBusyRetry, FailureRetryMax);
            }
            _diagnostics?.Record("update_download", "warn", $"Agent update {offer.Version}: server busy",
                $"retry at {retryAt:O}");
            throw;
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            retryAt = time.GetUtcNow() + FailureRetryMin
                + (FailureRetryMax - FailureRetryMin) * Random.Shared.NextDouble();
            _diagnostics?.Record("update_download", "error", $"Agent update {offer.Version} download failed",
                $"{e.GetType().Name}: {e.Message}");
            throw;
        }
    }
}
