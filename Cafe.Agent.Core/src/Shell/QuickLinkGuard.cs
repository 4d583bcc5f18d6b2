using System.Text.Json;

namespace Cafe.Agent.Core.Shell;

/// <summary>
/// The page may ask the shell to open a URL in the default browser; only the café's own quick
/// links may be opened, so a page (or anything injected into it) cannot start arbitrary targets.
/// </summary>
public sealed class QuickLinkGuard
{
    private IReadOnlySet<string> allowed = new HashSet<string>();

    /// <summary>
    /// Takes over a <c>quick_links</c> line, <c>{"items":[{"title":…,"url":…}]}</c>; every push
    /// replaces the list, and entries without a string url are skipped.
    /// </summary>
    public void Update(string line)
    {
        var next = new HashSet<string>(StringComparer.Ordinal);
        if (AgentMessage.TryParse(line) is { } message
            && message.Payload.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var item in items.EnumerateArray())
                if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("url", out var url)
                    && url.ValueKind == JsonValueKind.String && url.GetString() is { Length: > 0 } text)
                    next.Add(text);
        allowed = next;
    }

    /// <summary>Whether <paramref name="url"/> is exactly one the café listed.</summary>
    public bool Allows(string? url) => url is not null && allowed.Contains(url);
}
