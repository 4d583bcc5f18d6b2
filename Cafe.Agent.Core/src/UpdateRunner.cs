namespace Cafe.Agent.Core;

/// <summary>
/// Installs a prepared agent update: only a package the downloader has verified, only while no
/// customer session is active, and never past <see cref="UpdatePolicy.MaxAttempts"/> this boot.
/// </summary>
public sealed class UpdateRunner(UpdateCommandHandler updates, UpdateDownloader downloader,
    Func<string, UpdateOffer, bool> install, ILogger logger)
{
    public async Task<UpdateTick> TickAsync(Func<bool> sessionActive, DateTimeOffset now, CancellationToken ct)
    {
        var offer = updates.Offer;
        if (!UpdatePolicy.ShouldPrepare(AgentVersion.Current, offer, downloader.LastAttempt())) return UpdateTick.Skipped;
        // Hashing the package takes a moment, so it runs off the caller's thread.
        var msi = await Task.Run(() => downloader.Prepared(offer), ct);
        // The session is asked last, right before msiexec would take the service down.
        if (msi is null || sessionActive()) return UpdateTick.Skipped;

        // Recorded before the install, so an install that kills this process still counts; an
        // attempt that cannot be counted is not made, or the cap could never stop it.
        try
        {
            downloader.RecordAttempt(offer, now);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning("Agent update {Version}: cannot record the attempt: {Message}",
                offer.Version, e.Message);
            return UpdateTick.Failed;
        }
        logger.LogWarning("Installing agent update {Version} from {Package}", offer.Version, msi);
        if (install(msi, offer)) return UpdateTick.Installing;
        logger.LogWarning("Agent update {Version} could not be started", offer.Version);
        return UpdateTick.Failed;
    }
}
