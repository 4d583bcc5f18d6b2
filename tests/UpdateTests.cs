/*
 * Exercises the update path end to end: fetching an offered MSI with mirror fallback, range
 * resume, digest checks and busy backoff; a runner that installs only when idle up to an attempt
 * cap; a power gate that installs a ready update before a reboot and records the request; the
 * pending-power store's decisions; and the UI bundle runner. A Loopback HttpListener serves byte
 * arrays and records each requested path with its Range header in Seen, so tests can assert what
 * traffic took place. An injected Clock moves time across backoff windows without waiting.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cafe.Agent.Tests;

public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so every test gets its own temporary folder and its own
    /// random package.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("cafe-update-").FullName;
    private readonly byte[] msi = RandomNumberGenerator.GetBytes(200_000);

    public void Dispose()
    {
        // An IOException here, such as a file still held open, leaves the temporary folder behind
        // rather than failing the test.
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    [Fact]
    public async Task Offer_is_predownloaded_into_the_updates_folder_from_the_url_when_the_mirror_fails()
    {
        // The mirror serves a stale copy: its digest does not match.
        using var server = new Loopback(Files(new() { ["/pkg.msi"] = msi, ["/mirror.msi"] = msi[..5000] }));
        // The mirror's 5000-byte copy fails the digest of the full package, so the download falls
        // back to the offer's URL, which LastSource then shows.
        var handler = await Offered(server.Url + "pkg.msi", server.Url + "mirror.msi");
        var downloader = Downloader();
        var offer = handler.Offer;
        Assert.True(UpdatePolicy.ShouldPrepare(AgentVersion.Current, offer, downloader.LastAttempt()));
        Assert.False(UpdatePolicy.ShouldPrepare(offer.Version, offer, null));

        var file = await downloader.DownloadAsync(offer, default);
        Assert.Equal(dir, Path.GetDirectoryName(file));
        Assert.Equal(msi, File.ReadAllBytes(file));
        Assert.Equal(offer.Url, downloader.LastSource);
        // A verified package is reused without traffic.
        Assert.Equal(file, await downloader.DownloadAsync(offer, default));
        // Two requests in all: the mirror first, then the URL, both without a Range header, hence
        // the trailing space; the second DownloadAsync made none.
        Assert.Equal(["/mirror.msi ", "/pkg.msi "], server.Seen);

        // After an offer with an ftp URL, the handler keeps no offer, not even the earlier one.
        await handler.HandleAsync(Message(UpdateCommandHandler.Type, new { version = "9.0.1", url = "ftp://x/", sha256 = Sha(msi) }), default);
        Assert.Null(handler.Offer);
    }

    [Fact]
    public async Task Downloader_resumes_with_range_drops_a_bad_digest_and_defers_while_the_mirror_is_busy()
    {
        using var server = new Loopback(Files(new() { ["/pkg.msi"] = msi, ["/bad.msi"] = msi[..5000] }));
        // A partial file named by version and the first 16 hex digits of the digest, holding 1000
        // bytes, makes the downloader ask for bytes=1000- and append the rest.
        File.WriteAllBytes(Path.Combine(dir, $"CafeAgent-9.0.1-{Sha(msi)[..16]}.part"), msi[..1000]);
        var file = await Downloader().DownloadAsync(Offer(server.Url + "pkg.msi"), default);
        Assert.Equal(msi, File.ReadAllBytes(file));
        Assert.Equal("/pkg.msi bytes=1000-", server.Seen[0]);

        var clock = new Clock();
        var bad = new UpdateDownloader(new HttpClient(), dir, NullLogger.Instance, clock: clock);
        // The truncated body fails its digest: the download throws InvalidDataException, removes
        // its .part file, and defers retries until FailureRetryMin has passed, so five seconds
        // short of it is still deferred.
        await Assert.ThrowsAsync<InvalidDataException>(() => bad.DownloadAsync(Offer(server.Url + "bad.msi", "9.0.2"), default));
        Assert.Empty(Directory.GetFiles(dir, "*.part"));
        Assert.True(bad.Deferred(clock.Now + UpdateDownloader.FailureRetryMin - TimeSpan.FromSeconds(5)));

        var busy = new UpdateDownloader(new HttpClient(), dir, NullLogger.Instance, clock: clock);
        var offer = Offer(server.Url + "pkg.msi", "9.0.3") with { MirrorUrl = server.Url + "busy" };
        // The mirror's 503 with Retry-After 120 becomes the exception's RetryAfter; the downloader
        // stays deferred at 100 s and is free again at 130 s.
        var e = await Assert.ThrowsAsync<UpdateServerBusyException>(() => busy.DownloadAsync(offer, default));
        Assert.Equal(TimeSpan.FromSeconds(120), e.RetryAfter);
        Assert.True(busy.Deferred(clock.Now + TimeSpan.FromSeconds(100)));
        Assert.False(busy.Deferred(clock.Now + TimeSpan.FromSeconds(130)));
        // Busy past its limit, the mirror is passed over for the offer's URL.
        clock.Now += busy.MirrorBusyLimit;
        Assert.Equal(msi, File.ReadAllBytes(await busy.DownloadAsync(offer, default)));
        Assert.Equal(offer.Url, busy.LastSource);
    }

    [Fact]
    public async Task Runner_installs_only_when_idle_and_stops_at_the_attempt_cap()
    {
        // The .invalid URL cannot resolve, so the install works only because a package for 9.0.1
        // is already in the folder.
        var handler = await Offered("https://updates.invalid/p.msi");
        File.WriteAllBytes(Path.Combine(dir, "CafeAgent-9.0.1-x.msi"), msi);
        var installs = new List<string>();
        var runner = new UpdateRunner(handler, Downloader(),
            (file, _) => { installs.Add(file); return installs.Count == 1; }, NullLogger.Instance);
        var now = DateTimeOffset.UtcNow;

        Assert.Equal(UpdateTick.Skipped, await runner.TickAsync(() => true, now, default));
        Assert.Empty(installs);
        // The first tick skips because the check reports busy; then one Installing and two Failed
        // ticks make three install calls, which must equal MaxAttempts, after which the runner
        // only skips.
        Assert.Equal(UpdateTick.Installing, await runner.TickAsync(() => false, now, default));
        Assert.Equal(UpdateTick.Failed, await runner.TickAsync(() => false, now, default));
        Assert.Equal(UpdateTick.Failed, await runner.TickAsync(() => false, now, default));
        Assert.Equal(UpdateTick.Skipped, await runner.TickAsync(() => false, now, default));
        Assert.Equal(UpdatePolicy.MaxAttempts, installs.Count);
        Assert.All(installs, file => Assert.EndsWith("-x.msi", file));
    }

    [Fact]
    public async Task Shutdown_passes_straight_on_or_waits_for_the_update_it_installs()
    {
        var raw = new Power();
        var installer = new Installer();
        var clock = new Clock();
        var store = new PendingPowerStore(Path.Combine(dir, "pending-power.json"));
        var handler = new UpdateCommandHandler(NullLogger<UpdateCommandHandler>.Instance, clock);
        var gate = new UpdateOnShutdown(raw, handler, Downloader(), store, installer: installer,
            logger: NullLogger<UpdateOnShutdown>.Instance, diagnostics: new DiagnosticsLog(null), clock);

        // With no update offered, the shutdown passes straight to the real power control.
        gate.Shutdown(TimeSpan.FromSeconds(5));
        Assert.Equal(["shutdown 5"], raw.Calls);

        await handler.HandleAsync(Message(UpdateCommandHandler.Type, Offer("https://updates.invalid/p.msi")), default);
        File.WriteAllBytes(Path.Combine(dir, "CafeAgent-9.0.1-x.msi"), msi);
        // With an offer and its package present, the reboot waits for the install instead: the
        // gate turns busy, the raw power is not called again and the reboot is written to the
        // pending-power file.
        gate.Reboot(TimeSpan.FromSeconds(30));
        Assert.True(gate.Busy);
        Assert.Single(raw.Calls);
        Assert.EndsWith("-x.msi", installer.Package);
        Assert.Contains("\"reboot\"", File.ReadAllText(Path.Combine(dir, "pending-power.json")));

        // The install failed and this process lives on: the customer's reboot still happens.
        clock.Now += PendingPowerStore.StartGrace;
        // 1603 is the Windows Installer fatal-error exit code; once the install ends, the gate
        // passes on the reboot with its 30-second delay.
        installer.Done.SetResult(1603);
        Assert.True(SpinWait.SpinUntil(() => !gate.Busy, 5000));
        Assert.Equal(["shutdown 5", "reboot 30"], raw.Calls);
    }

    [Theory]
    [InlineData(null, false, 0, PendingPowerStep.Missing)]
    [InlineData("{oops", false, 0, PendingPowerStep.Incomplete)]
    [InlineData("shutdown", true, 0, PendingPowerStep.Wait)]
    [InlineData("shutdown", false, 0, PendingPowerStep.Acted)]
    [InlineData("reboot", false, 120, PendingPowerStep.Discard)]
    public void Pending_power_is_applied_once_the_installer_is_done(string? record, bool busy, int minutesLater,
        PendingPowerStep expected)
    {
        var path = Path.Combine(dir, "pending.json");
        var store = new PendingPowerStore(path);
        var now = DateTimeOffset.UtcNow;
        if (record == "{oops") File.WriteAllText(path, record);
        else if (record is not null) store.Record(record, TimeSpan.FromSeconds(7), now);
        var power = new Power();

        Assert.Equal(expected, store.Apply(power, now.AddMinutes(minutesLater), busy, "9.0.1", new DiagnosticsLog(null)));
        Assert.Equal(expected == PendingPowerStep.Acted ? ["shutdown 7"] : [], power.Calls);
        // The record file is left only when the installer is still busy; every other outcome ends
        // with no file, whether it was acted on, discarded, unreadable or never there.
        Assert.Equal(expected == PendingPowerStep.Wait, File.Exists(path));
    }

    [Fact]
    public async Task Ui_bundle_is_prepared_published_backed_off_and_put_back()
    {
        byte[] five = Zip("five"), six = Zip("six");
        using var server = new Loopback(Files(new() { ["/5.zip"] = five, ["/6.zip"] = six }));
        var clock = new Clock();
        var offers = new UiUpdateCommandHandler(NullLogger<UiUpdateCommandHandler>.Instance, clock);
        var published = new List<AgentMessage>();
        Directory.CreateDirectory(Path.Combine(dir, "3"));
        // Each message the runner publishes lands in published; Shown reads the folder of the
        // latest one.
        var runner = new UiBundleRunner(offers, new UiBundleStore(new HttpClient(), dir, NullLogger.Instance),
            published.Add, NullLogger.Instance, clock);
        Task Offer(string version, byte[] zip) => offers.HandleAsync(Message(UiUpdateCommandHandler.Type,
            new { version, url = server.Url + version + ".zip", sha256 = Sha(zip) }), default);
        string Shown() => published[^1].Payload.GetProperty("folder").GetString()!;

        await Offer("5", five);
        await runner.TickAsync(false, default);
        Assert.Equal("ui_bundle", Assert.Single(published).Type);
        Assert.Equal(Path.Combine(dir, "5"), Shown());
        Assert.Equal("five", File.ReadAllText(Path.Combine(Shown(), "index.html")));
        Assert.Equal("5", published[0].Payload.GetProperty("version").GetString());
        // Publishing version 5 also removes the older folder 3.
        Assert.False(Directory.Exists(Path.Combine(dir, "3")));

        await Offer("6", five);
        // Version 6 is offered with the digest of the wrong zip: across two ticks the runner
        // fetches /6.zip once, publishes nothing and does not retry before RetryAfter.
        await runner.TickAsync(true, default);
        await runner.TickAsync(true, default);
        Assert.Single(published);
        Assert.Single(server.Seen, line => line.StartsWith("/6.zip"));

        clock.Now += UiBundleRunner.RetryAfter;
        // After RetryAfter, and with the right digest, version 6 is fetched and published.
        await Offer("6", six);
        await runner.TickAsync(false, default);
        Assert.Equal(Path.Combine(dir, "6"), Shown());

        // A reported failure of version 6 makes the next tick publish folder 5 again, the third
        // message.
        Assert.True(runner.Failed("6"));
        await runner.TickAsync(false, default);
        Assert.Equal(3, published.Count);
        Assert.Equal(Path.Combine(dir, "5"), Shown());
    }

    private UpdateDownloader Downloader() => new(new HttpClient(), dir, NullLogger.Instance);

    private async Task<UpdateCommandHandler> Offered(string url, string? mirror = null)
    {
        var handler = new UpdateCommandHandler(NullLogger<UpdateCommandHandler>.Instance);
        await handler.HandleAsync(Message(UpdateCommandHandler.Type, Offer(url) with { MirrorUrl = mirror }), default);
        return handler;
    }

    private UpdateOffer Offer(string url, string version = "9.0.1") => new(version, url, Sha(msi));

    private static AgentMessage Message(string type, object payload) =>
        new(type, JsonSerializer.SerializeToElement(payload, new JsonSerializerOptions(JsonSerializerDefaults.Web)));

    private static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    private static byte[] Zip(string index)
    {
        var buffer = new MemoryStream();
        // leaveOpen keeps the buffer usable, and the archive must be disposed before ToArray so
        // its entry and directory are written to the buffer.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(zip.CreateEntry("index.html").Open()))
            writer.Write(index);
        return buffer.ToArray();
    }

    /// <summary>Serves the files by path, honouring "bytes=N-"; /busy answers 503 with Retry-After.</summary>
    private static Func<HttpListenerContext, Task> Files(Dictionary<string, byte[]> files) => async c =>
    {
        var path = c.Request.Url!.AbsolutePath;
        if (path == "/busy") { c.Response.StatusCode = 503; c.Response.AddHeader("Retry-After", "120"); return; }
        if (!files.TryGetValue(path, out var body)) { c.Response.StatusCode = 404; return; }
        // Only the open-ended form is read: bytes=1000- minus its six-character prefix and
        // trailing dash leaves 1000; with no Range the whole body is sent with the default status.
        var from = c.Request.Headers["Range"] is { } range ? int.Parse(range[6..^1]) : 0;
        if (from > 0)
        {
            c.Response.StatusCode = 206;
            c.Response.AddHeader("Content-Range", $"bytes {from}-{body.Length - 1}/{body.Length}");
        }
        await c.Response.OutputStream.WriteAsync(body.AsMemory(from));
    };

    /// <summary>An http address on a loopback port that is free now.</summary>
    internal static string FreeUrl()
    {
        // Port 0 lets the system choose a free port; the probe is stopped at once so HttpListener
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        return url;
    }

    private sealed class Loopback : IDisposable
    {
        private readonly HttpListener listener = new();
        public List<string> Seen { get; } = [];
        public string Url { get; }

        public Loopback(Func<HttpListenerContext, Task> serve)
        {
            Url = FreeUrl();
            listener.Prefixes.Add(Url);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    // Closing the listener makes GetContextAsync throw, which ends this loop.
                    try { c = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    // A missing Range header appends as empty, so a plain request is recorded as
                    // its path and a space.
                    lock (Seen) Seen.Add(c.Request.Url!.AbsolutePath + " " + c.Request.Headers["Range"]);
                    // The response is closed even when serve returns early or throws, so the
                    // client always sees the reply end.
                    try { await serve(c); } finally { c.Response.Close(); }
                }
            });
        }

        public void Dispose() => listener.Close();
    }

    private sealed class Power : IPowerControl
    {
        public List<string> Calls { get; } = [];
        public void Shutdown(TimeSpan delay) => Calls.Add($"shutdown {delay.TotalSeconds}");
        public void Reboot(TimeSpan delay) => Calls.Add($"reboot {delay.TotalSeconds}");
    }

    private sealed class Installer : IUpdateInstaller
    {
        public TaskCompletionSource<int?> Done { get; } = new();
        public string? Package { get; private set; }
        public bool Running => Package is not null && !Done.Task.IsCompleted;
        /// <summary>
        /// The install resolves only when the test completes Done, so the test chooses when it ends
        /// and with which exit code; Running is true in between.
        /// </summary>
        public Task<int?> InstallAsync(string msi, UpdateOffer offer, TimeSpan timeout) { Package = msi; return Done.Task; }
        public Task WaitAsync(TimeSpan timeout) => Done.Task;
    }

    /// <summary>
    /// A TimeProvider whose time moves only when a test sets Now.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }
}
