using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cafe.Agent.Core;

/// <summary>
/// The marker in a UI build folder: which version it is, and the oldest agent the
/// build can work with.
/// </summary>
public sealed record UiVersionInfo(long Version, string? MinAgent);

/// <summary>
/// Reads <see cref="FileName"/>. A bundle without a readable marker counts as
/// version 0.
/// </summary>
public static class UiVersionFile
{
    public const string FileName = "ui-version.json";

    public static UiVersionInfo Read(string folder)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, FileName)));
            var root = document.RootElement;
            // The version may be written as a number or as a number-shaped
            // string, so accept both.
            var version = root.TryGetProperty("version", out var v)
                && v.ValueKind == JsonValueKind.Number
                && v.TryGetInt64(out var fromNumber)
                ? fromNumber
                : v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var fromString)
                    ? fromString
                    : 0;
            // A missing or non-string minAgent means no compatibility floor.
            string? minAgent = root.TryGetProperty("minAgent", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString()
                : null;
            return new UiVersionInfo(version, minAgent);
        }
        catch (Exception ex) when (ex is IOException or JsonException
            or UnauthorizedAccessException or InvalidOperationException)
        {
            return new UiVersionInfo(0, null); // not installed, stale, or being rewritten right now
        }
    }
}
