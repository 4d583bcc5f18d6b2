using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Cafe.Agent.Core;

/// <summary>
/// Resumable, cancellable download of a manifest offer into the agent's update directory with
/// end-to-end sha256 verification.
///
/// A verified package is reused instead of another transfer. A trusted partial file is kept
/// and resumed by the next attempt.
///
/// Each attempt is capped by its own connect timeout and by a stall watchdog on the
/// response stream. The retry carries a `Range` request, so progress made before the
/// cut is kept. A slow link that keeps moving data is never cut off.
///
/// Every attempt is recorded in `attempt.json` in the update directory (version + count + time +
/// boot), so the failed-update cap also holds across ordinary agent restarts. The machine boot
/// timestamp namespaces that count; a record from any other boot is disregarded.
/// </summary>
public sealed partial class UpdateDownloader
{
    private HttpClient _http;
    private string _directory;
    private ILogger _logger;
    private Func<string, bool>? _trusted;
    private Func<DateTimeOffset>? _bootTime;
    private DiagnosticsLog? _diagnostics;
    private readonly TimeProvider time;
    private DateTimeOffset retryAt;
    private MirrorBusy? mirrorBusy;
    private readonly SemaphoreSlim gate;

    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    public static readonly TimeSpan BusyRetry = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan FailureRetryMin = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan FailureRetryMax = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan MirrorBusyRetry = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan SameBoot = TimeSpan.FromMinutes(5);

    /// <summary>
    /// No data for this long abandons the attempt.
    /// </summary>
    public TimeSpan IdleTimeout
    {
        get;
        init;
    }

    /// <summary>
    /// Queue wait limit for the mirror.
    /// </summary>
    public TimeSpan MirrorQueueTimeout
    {
        get;
        init;
    }

    /// <summary>
    /// Idle limit while waiting on the mirror.
    /// </summary>
    public TimeSpan MirrorIdleTimeout
    {
        get;
        init;
    }

    /// <summary>
    /// Limit on the time the mirror may stay busy.
    /// </summary>
    public TimeSpan MirrorBusyLimit
    {
        get;
        init;
    }

    public string? LastSource
    {
        get;
        private set;
    }

    public bool Deferred(DateTimeOffset now)
    {
        // retryAt starts at MinValue, so a fresh downloader is never deferred.
        return now < retryAt;
    }

    public UpdateDownloader(
        HttpClient http,
        string directory,
        ILogger logger,
        Func<string, bool>? trusted = null,
        Func<DateTimeOffset>? bootTime = null,
        TimeProvider? clock = null,
        DiagnosticsLog? diagnostics = null)
    {
        _http = http;
        _directory = directory;
        _logger = logger;
        _trusted = trusted;
        _bootTime = bootTime;
        _diagnostics = diagnostics;
        time = clock ?? TimeProvider.System;
        retryAt = DateTimeOffset.MinValue;
        IdleTimeout = TimeSpan.FromSeconds(60);
        MirrorQueueTimeout = TimeSpan.FromMinutes(10);
        MirrorIdleTimeout = TimeSpan.FromSeconds(15);
        MirrorBusyLimit = TimeSpan.FromMinutes(30);
        gate = new SemaphoreSlim(1, 1);
    }

    /// <summary>Directory the downloaded package is written to.</summary>
    public string Directory
    {
        get => _directory;
    }

    private string AttemptFile
    {
        get => Path.Combine(_directory, "attempt.json");
    }

    private DateTimeOffset Boot
    {
        // Without an injected source, boot time is derived from uptime: with TickCount64 at
        // 3,600,000 ms, boot is taken as one hour before now. Repeated calls drift by a few
        // milliseconds, which the SameBoot tolerance absorbs.
        get => _bootTime?.Invoke() ?? DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
    }

    /// <summary>A verified package for the offer already in the directory, if one exists.</summary>
    public string? Prepared(UpdateOffer offer)
    {
        if (!System.IO.Directory.Exists(_directory))
        {
            return null;
        }

        var trust = _trusted ?? DefaultTrust;
        foreach (var file in System.IO.Directory.EnumerateFiles(_directory, $"CafeAgent-{offer.Version}-*.msi"))
        {
            try
            {
                // A package is only reused when its owner is trusted.
                if (!trust(file))
                {
                    continue;
                }
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Hex is compared case-insensitively, since the offer may carry upper-case digits.
                if (string.Equals(Convert.ToHexStringLower(SHA256.HashData(stream)), offer.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    return file;
                }
            }
            catch (Exception expected) when (expected is IOException or UnauthorizedAccessException)
            {
                // A live download's partial file, or one just deleted, is simply not ready yet.
            }
        }

        return null;
    }

    /// <summary>
    /// The last recorded attempt, if it was made during this boot (within a five-minute tolerance).
    /// </summary>
    public UpdateAttempt? LastAttempt()
    {
        try
        {
            var attempt = File.Exists(AttemptFile)
                ? JsonSerializer.Deserialize<UpdateAttempt>(File.ReadAllText(AttemptFile), Json)
                : null;
            // Duration makes the comparison symmetric, so a record whose boot is within five
            // minutes either side of the current boot counts. Anything further off belongs to
            // another boot and yields null.
            return attempt is { Boot: { } boot } && (boot - Boot).Duration() <= SameBoot ? attempt : null;
        }
        catch (Exception failure) when (failure is IOException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Records one more attempt at the offered version.
    /// </summary>
    public void RecordAttempt(UpdateOffer offer, DateTimeOffset now)
    {
        // The count restarts at 1 when the recorded version differs or the record is from another
        // boot. An unreadable file does the same.
        var count = LastAttempt() is { } current && current.Version == offer.Version ? current.Count + 1 : 1;
        System.IO.Directory.CreateDirectory(_directory);
        File.WriteAllText(AttemptFile, JsonSerializer.Serialize(new UpdateAttempt(offer.Version, count, now, Boot), Json));
    }

    /// <summary>Downloads the offer, verifying the sha256 end-to-end; returns the verified file.</summary>
    public async Task<string> DownloadAsync(UpdateOffer offer, CancellationToken ct, long? maxBytesPerSecond = null)
    {
        // The gate serializes downloads, so one fetch cannot delete or truncate files another call
        // is checking or writing.
        await gate.WaitAsync(ct);
        try
        {
            // A verified package already present is returned without any network request.
            return Prepared(offer) ?? await FetchAsync(offer, maxBytesPerSecond, ct);
        }
        finally
        {
            gate.Release();
        }
    }

    private sealed record MirrorBusy(string Version, DateTimeOffset Since, DateTimeOffset RetryAt);

    private static bool DefaultTrust(string file)
    {
        // Off Windows, every file passes the trust check.
        return !OperatingSystem.IsWindows() || ProtectedFolder.OwnedByAdmins(file);
    }

    /// <summary>
    /// The resumable partial file for an offer.
    /// </summary>
    private string PartialPath(UpdateOffer offer)
    {
        // The first 16 hex characters of the hash go into the name. An offer with the same version
        // but another hash therefore never resumes onto foreign bytes; a hash shorter than 16 is
        // used whole.
        return Path.Combine(
            _directory,
            $"CafeAgent-{offer.Version}-{offer.Sha256[..Math.Min(16, offer.Sha256.Length)]}.part");
    }

    /// <summary>Limits a value to the given range.</summary>
    private static TimeSpan Clamp(TimeSpan v, TimeSpan min, TimeSpan max)
    {
        return (v < min) ? min : ((v > max) ? max : v);
    }

    private async Task<string> FetchOnceAsync(
        UpdateOffer offer,
        string url,
        long? maxBytesPerSecond,
        TimeSpan connectTimeout,
        TimeSpan idleTimeout,
        CancellationToken ct)
    {
        System.IO.Directory.CreateDirectory(_directory);
        var partial = PartialPath(offer);
        // Every .msi is deleted, verified or not, and so is every partial file except this
        // offer's. Only the caller's Prepared check under the gate keeps a verified package for
        // this offer from reaching this point.
        foreach (var stale in System.IO.Directory.EnumerateFiles(_directory, "*.msi")
            .Concat(System.IO.Directory.EnumerateFiles(_directory, "*.part").Where(p => p != partial)))
        {
            File.Delete(stale);
        }

        // A partial file whose owner is not trusted is started over rather than resumed.
        if (File.Exists(partial) && !(_trusted ?? DefaultTrust)(partial))
        {
            File.Delete(partial);
        }

        string actual;
        // OpenOrCreate keeps the bytes already written so they can be resumed. FileShare.None
        // makes a concurrent Prepared fail with IOException on this file, which it then skips.
        await using (var file = new FileStream(partial, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
        {
            // The file length is the resume offset; a new or emptied file sends no Range header.
            var resume = file.Length;
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (resume > 0)
            {
                request.Headers.Range = new RangeHeaderValue(resume, null);
            }

            using var response = await WithIdleTimeoutAsync(
                t => _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, t),
                connectTimeout,
                ct);

            if (response.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable)
            {
                var retryAfter = response.Headers.RetryAfter;
                // A Retry-After from the server is honoured as given.
                throw new UpdateServerBusyException(
                    retryAfter?.Delta
                     ?? (retryAfter?.Date is { } date ? date - time.GetUtcNow() : null));
            }

            // Truncating here means the next attempt sends no Range and starts from byte zero,
            // rather than repeating the same 416.
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                file.SetLength(0);
                throw new IOException($"Agent update {offer.Version}: partial download is longer than the file");
            }

            response.EnsureSuccessStatusCode();

            // A server that honours the range appends to what is already written; one that does not
            // is sent from byte zero and the partial file is started over.
            if (response.StatusCode != HttpStatusCode.PartialContent
             || response.Content.Headers.ContentRange?.From != resume)
            {
                file.SetLength(0);
            }
            else
            {
                // Without the seek, writes would begin at position 0 and overwrite the kept
                // prefix.
                file.Seek(resume, SeekOrigin.Begin);
                _logger.LogInformation("Agent update {Version}: resuming at {Bytes} bytes", offer.Version, resume);
            }

            await using var source = await response.Content.ReadAsStreamAsync(ct);
            await CopyAsync(source, file, maxBytesPerSecond, idleTimeout, ct);
        }

        // The hash is taken only after the write stream is disposed, so every buffered byte has
        // reached the file.
        await using (var file = File.OpenRead(partial))
        {
            actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct));
        }

        if (!string.Equals(actual, offer.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // A corrupt or wrongly-produced file must never be retried into a loop.
            File.Delete(partial);
            throw new InvalidDataException($"Agent update {offer.Version}: sha256 mismatch ({actual})");
        }

        // The name still matches Prepared's "CafeAgent-{Version}-*.msi" pattern, so a later call
        // finds and reuses it. The GUID keeps it distinct from any earlier package of the same
        // version.
        var destination = Path.Combine(_directory, $"CafeAgent-{offer.Version}-{Guid.NewGuid():N}.msi");
        File.Move(partial, destination);
        _logger.LogInformation("Agent update {Version} downloaded and verified", offer.Version);
        return destination;
    }

    /// <summary>
    /// Runs a step under a timeout. A step that takes longer than <paramref name="timeout"/> is
    /// cancelled and reported as a stalled download; an outer cancellation passes through.
    /// </summary>
    private static async Task<T> WithIdleTimeoutAsync<T>(
        Func<CancellationToken, Task<T>> step,
        TimeSpan timeout,
        CancellationToken ct)
    {
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        idle.CancelAfter(timeout);
        try
        {
            return await step(idle.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new IOException($"Agent update download stalled for {timeout.TotalSeconds:0} s");
        }
    }

    private static async Task CopyAsync(
        Stream source,
        Stream target,
        long? bytesPerSecond,
        TimeSpan idleTimeout,
        CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        var clock = Stopwatch.StartNew();
        long total = 0;
        using var watchdog = CancellationTokenSource.CreateLinkedTokenSource(ct);
        while (true)
        {
            // The deadline is reset before every read, so it limits the gap between chunks, not
            // the whole transfer. A slow but steady link is never cut.
            watchdog.CancelAfter(idleTimeout);
            int read;
            try
            {
                read = await source.ReadAsync(buffer, watchdog.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new IOException($"Agent update download stalled for {idleTimeout.TotalSeconds:0} s");
            }

            if (read == 0)
            {
                break;
            }

            await target.WriteAsync(buffer.AsMemory(0, read), ct);
            total += read;

            // A null, zero or negative rate means no throttling.
            if (bytesPerSecond is > 0 and var rate)
            {
                // Sleeping off any deficit keeps the long-run average at the ceiling.
                var delay = TimeSpan.FromSeconds(total / (double)rate) - clock.Elapsed;
                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay, ct);
                }
            }
        }
    }
}
