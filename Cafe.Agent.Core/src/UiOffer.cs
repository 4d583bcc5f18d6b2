using System.Text.Json.Serialization;

namespace Cafe.Agent.Core;

/// <summary>
/// A client UI bundle the server offers: its version, where to fetch it, and the
/// SHA-256 digest its zip must match.
/// </summary>
public sealed record UiOffer(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string Sha256);
