using System.Globalization;
using System.Text.Json.Nodes;

namespace Cafe.Agent.Core.Shell;

/// <summary>
/// The café's lock-screen wallpaper is a file on this machine, which the page cannot read from its
/// own origin. The shell rewrites the path in <c>cafe_info</c> to an address under
/// <see cref="Origin"/>, which its WebView2 request filter serves from the file (with Range
/// support, so a video wallpaper can seek). Pure, so testable.
/// </summary>
public sealed class LockWallpaper
{
    /// <summary>The address prefix the shell's request filter serves.</summary>
    public const string Origin = "https://wallpaper.cafe.local/";

    private (string Address, string Path)? served;

    /// <summary>
    /// The <c>cafe_info</c> line with its <c>wallpaper</c> path replaced by the address that
    /// serves it, or left out when the file does not exist. The file's stamp is part of the
    /// address, so a replaced file is fetched again instead of shown from the cache. A line
    /// without a wallpaper path comes back as it is.
    /// </summary>
    public string Apply(string line, Func<string, bool> exists, Func<string, long> stamp)
    {
        served = null;
        JsonNode? root;
        try { root = JsonNode.Parse(line); }
        catch (System.Text.Json.JsonException) { return line; }
        if (root is not JsonObject message || message["payload"] is not JsonObject payload
            || payload["wallpaper"] is not JsonValue value || !value.TryGetValue<string>(out var path))
            return line;
        if (exists(path))
        {
            // Only the stamp and the extension go into the address, so no file name needs escaping.
            var address = Origin + stamp(path).ToString(CultureInfo.InvariantCulture)
                + Path.GetExtension(path).ToLowerInvariant();
            served = (address, path);
            payload["wallpaper"] = address;
        }
        else payload.Remove("wallpaper");
        return message.ToJsonString();
    }

    /// <summary>The file behind an address <see cref="Apply"/> handed out last; null for any other.</summary>
    public string? Resolve(string uri) =>
        served is (var address, var path) && string.Equals(uri, address, StringComparison.OrdinalIgnoreCase)
            ? path : null;

    /// <summary>The Content-Type of a wallpaper file, by its extension.</summary>
    public static string ContentType(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            ".mp4" => "video/mp4",
            ".webm" => "video/webm",
            _ => "application/octet-stream",
        };

    /// <summary>
    /// The inclusive byte range a single <c>Range: bytes=…</c> header asks of a file of
    /// <paramref name="length"/> bytes: null to send the whole file (no header, or one this
    /// does not read, which HTTP says to ignore), a negative start when it cannot be satisfied
    /// (416).
    /// </summary>
    public static (long from, long to)? Range(string? header, long length)
    {
        const string unit = "bytes=";
        if (header is null || !header.StartsWith(unit, StringComparison.OrdinalIgnoreCase)) return null;
        var spec = header[unit.Length..].Trim();
        var dash = spec.IndexOf('-');
        if (dash < 0 || spec.Contains(',')) return null;
        var first = spec[..dash].Trim();
        var last = spec[(dash + 1)..].Trim();
        long from, to;
        if (first.Length == 0)
        {
            // "-N" asks for the last N bytes.
            if (!long.TryParse(last, NumberStyles.None, CultureInfo.InvariantCulture, out var suffix)) return null;
            if (suffix == 0 || length == 0) return (-1, -1);
            from = Math.Max(0, length - suffix);
            to = length - 1;
        }
        else
        {
            if (!long.TryParse(first, NumberStyles.None, CultureInfo.InvariantCulture, out from)) return null;
            if (last.Length == 0) to = length - 1;
            else if (!long.TryParse(last, NumberStyles.None, CultureInfo.InvariantCulture, out to) || to < from)
                return null;
            if (from >= length) return (-1, -1);
            to = Math.Min(to, length - 1);
        }
        return (from, to);
    }
}
