using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace Cafe.Agent.Core.Core;

/// <summary>
/// Downloads a verified client UI bundle into the store's directory.
/// <para>
/// A bundle sits in one folder per version, flagged ready only once its contents
/// match the offered digest: a build interrupted for any reason leaves its folder
/// unflagged, and is fetched again on the next offer. The folder travels as one
/// zip.
/// </para>
/// </summary>
public sealed class UiBundleStore(HttpClient http, string directory, ILogger logger)
{
    /// <summary>The marker a finished bundle carries, holding its digest.</summary>
    public const string ReadyMarker = ".ready";

    private readonly SemaphoreSlim gate = new(1, 1);

    public string Directory => directory;

    private string Folder(string version) => Path.Combine(directory, version);

    /// <summary>The folder of a finished build, or null.</summary>
    public string? Ready(string version)
    {
        var folder = Folder(version);
        return File.Exists(Path.Combine(folder, ReadyMarker)) && File.Exists(Path.Combine(folder, "index.html"))
            ? folder
            : null;
    }

    /// <summary>
    /// Brings the bundle for the offer to disk and returns its folder. Already
    /// on disk: the folder straight away, no traffic. Otherwise the zip is
    /// fetched, hashed, extracted, and flagged — and a bundle that fails on the
    /// way is discarded wherever the failure happened.
    /// </summary>
    public async Task<string> PrepareAsync(
        UiOffer offer, CancellationToken ct, long? maxBytesPerSecond = null)
    {
        // The version becomes a folder name under the directory, so only digits may pass; that
        // stops path separators and dots.
        if (!UiUpdateCommandHandler.Valid(offer))
            throw new InvalidDataException("Invalid UI offer " + offer.Version);
        // One preparation at a time, so two offers for the same version never extract into the
        // same folder together.
        await gate.WaitAsync(ct);
        try
        {
            if (Ready(offer.Version) is { } already) return already;

            global::System.IO.Directory.CreateDirectory(directory);
            // A unique zip name lets a leftover zip from a crashed run never collide with this
            // one; Prune removes strays.
            var zip = Path.Combine(directory, $"{offer.Version}-{Guid.NewGuid():N}.zip");
            var folder = Folder(offer.Version);
            try
            {
                // The digest is checked before anything is extracted, so an unverified zip never
                // reaches the bundle folder.
                await DownloadAsync(offer, zip, maxBytesPerSecond, ct);
                // A folder without the flag is a build that never finished; clear
                // it rather than asking the hash again.
                if (global::System.IO.Directory.Exists(folder)) global::System.IO.Directory.Delete(folder, recursive: true);
                Extract(zip, folder);
                if (!File.Exists(Path.Combine(folder, "index.html")))
                    throw new InvalidDataException("UI bundle " + offer.Version + " has no index.html");
                // The ready flag is written last; if anything before it throws, the folder is
                // deleted and Ready keeps returning null.
                await File.WriteAllTextAsync(Path.Combine(folder, ReadyMarker), offer.Sha256, ct);
                logger.LogInformation("Client UI bundle {Version} ready", offer.Version);
                return folder;
            }
            catch
            {
                TryDelete(folder);
                throw;
            }
            finally
            {
                // The zip is always removed, whether or not the build succeeded.
                try { File.Delete(zip); } catch (IOException) { }
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Deletes every bundle folder but those named, and any stray zip. Callers
    /// name what is still in use.
    /// </summary>
    public void Prune(params string[] keep)
    {
        if (!global::System.IO.Directory.Exists(directory)) return;
        foreach (var folder in global::System.IO.Directory.EnumerateDirectories(directory))
            if (!keep.Contains(Path.GetFileName(folder))) TryDelete(folder);
        foreach (var stray in global::System.IO.Directory.EnumerateFiles(directory, "*.zip"))
            try { File.Delete(stray); } catch (IOException) { }
    }

    private async Task DownloadAsync(UiOffer offer, string path, long? maxBytesPerSecond,
        CancellationToken ct)
    {
        await using (var source = await http.GetStreamAsync(offer.Url, ct))
        await using (var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[64 * 1024];
            var clock = Stopwatch.StartNew();
            long total = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                total += read;
                // The cap is optional; null, zero or negative means no throttling.
                if (maxBytesPerSecond is > 0 and var cap)
                {
                    // The download sleeps until the bytes written match the allowed rate. For
                    // example, 4 MiB at a 2 MiB/s cap is due at 2 s; if 1.5 s have passed, it
                    // waits 0.5 s.
                    var due = TimeSpan.FromSeconds(total / (double)cap) - clock.Elapsed;
                    if (due > TimeSpan.Zero) await Task.Delay(due, ct);
                }
            }
        }
        await using var hashed = File.OpenRead(path);
        var actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(hashed, ct));
        if (!string.Equals(actual, offer.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                $"UI bundle {offer.Version}: sha256 mismatch ({actual})");
    }

    private static void Extract(string zip, string folder)
    {
        // Entry names are the zip's and resolved under the folder — a build
        // naming ../somewhere must not write outside it.
        var root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(zip);
        // Every entry is checked before anything is written, so a bad entry leaves no partial tree
        // behind.
        foreach (var entry in archive.Entries)
            if (!Path.GetFullPath(Path.Combine(folder, entry.FullName))
                    .StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("UI bundle entry escapes its folder: " + entry.FullName);
        global::System.IO.Directory.CreateDirectory(folder);
        foreach (var entry in archive.Entries)
        {
            var target = Path.GetFullPath(Path.Combine(folder, entry.FullName));
            // Zip directory entries end in a slash and carry no data, so they are only created.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                global::System.IO.Directory.CreateDirectory(target);
            else
            {
                global::System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
            }
        }
    }

    private static void TryDelete(string folder)
    {
        try { if (global::System.IO.Directory.Exists(folder)) global::System.IO.Directory.Delete(folder, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
