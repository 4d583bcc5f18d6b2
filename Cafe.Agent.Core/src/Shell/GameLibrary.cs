using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cafe.Agent.Core.Shell;

/// <summary>One game the agent may start: id from the server, human title, category, executable/shortcut to start and optional launch
/// arguments, iconPng an optional base64 PNG icon; hasIcon marks games whose icon the agent need not send. CoverUrl is the cover image URL
/// for the frontend when present.</summary>
public sealed record GameEntry(
    long Id, string Title, string Category, string ExePath, string? Arguments,
    bool HasIcon = false, string? IconPng = null, string? CoverUrl = null, string? WorkingDirectory = null);

/// <summary>
/// The game list the server pushes as <c>games</c> messages. Every push replaces the list wholesale; malformed entries are skipped.
/// </summary>
public sealed class GameLibrary
{
    public const string Type = "games";
    public const int MaxIconBase64 = 60_000;

    private readonly Lock gate = new();
    private IReadOnlyList<GameEntry> items = [];

    /// <summary>The current snapshot, safe to read from any thread (websocket, hotkeys).</summary>
    public IReadOnlyList<GameEntry> Items { get { lock (gate) return items; } }

    /// <summary>Takes over a <c>games</c> protocol line; entries that cannot be read are left out.</summary>
    public void Update(string line)
    {
        var next = new List<GameEntry>();
        if (AgentMessage.TryParse(line) is { } message
            && message.Payload.TryGetProperty("items", out var raw) && raw.ValueKind == JsonValueKind.Array)
            foreach (var item in raw.EnumerateArray())
            {
                // An entry needs an integral numeric id, a non-empty title and an executable path
                // that passes IsExe; anything else is skipped rather than failing the whole push.
                if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("id", out var rawId)
                    || rawId.ValueKind != JsonValueKind.Number || !rawId.TryGetInt64(out var id)
                    || Text(item, "title") is not { } title
                    || Text(item, "exePath") is not { } exePath || !IsExe(exePath)) continue;
                var icon = Text(item, "iconPng");
                next.Add(new GameEntry(
                    id, title, Text(item, "category") ?? "game",
                    exePath, Text(item, "arguments"),
                    item.TryGetProperty("hasIcon", out var h) && h.ValueKind == JsonValueKind.True,
                    icon is { Length: <= MaxIconBase64 } && IsBase64(icon) ? icon : null,
                    Cover(Text(item, "coverUrl"))));
            }
        // The new list is built outside the lock and swapped in whole, so readers see either the
        // old or the new list, never a partial one.
        lock (gate) items = next;
    }

    public GameEntry? Find(long id) => Items.FirstOrDefault(g => g.Id == id);

    /// <summary>
    /// Only absolute http or https URLs of at most 500 characters pass; anything else gives no
    /// cover.
    /// </summary>
    private static string? Cover(string? url) =>
        url is { Length: <= 500 } && Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) ? url : null;
    /// <summary>The <c>games</c> protocol line for the frontend, listing the games whose executable exists. The icon is the game's own PNG
    /// when the server sent one, otherwise whatever <paramref name="icon"/> returns for the executable.</summary>
    public string UiLine(Func<string, bool> exists, Func<string, string?> icon)
    {
        var items = new JsonArray();
        foreach (var g in Items.Where(g => exists(g.ExePath)))
            items.Add(new JsonObject
            {
                ["id"] = g.Id, ["title"] = g.Title, ["category"] = g.Category,
                ["icon"] = g.IconPng is { } png ? "data:image/png;base64," + png : icon(g.ExePath), ["cover"] = g.CoverUrl
            });
        return new JsonObject
        {
            ["type"] = Type,
            ["payload"] = new JsonObject { ["items"] = items }
        }.ToJsonString();
    }

    /// <summary>The <c>game_icon</c> lines for games the server has no icon for and that have not been handled this connection yet - one
    /// per id, so each icon is sent at most once.</summary>
    public IEnumerable<string> IconLines(Func<string, bool> exists, Func<string, string?> icon, ISet<long> sent)
    {
        // The id goes into sent before the icon is looked up, so a game whose executable yields no
        // usable PNG is not retried on this connection either.
        foreach (var g in Items.Where(g => !g.HasIcon && !sent.Contains(g.Id) && exists(g.ExePath)))
        {
            sent.Add(g.Id);
            if (icon(g.ExePath) is { } src && src.StartsWith("data:image/png;base64,", StringComparison.Ordinal)
                && src.Length - "data:image/png;base64,".Length <= MaxIconBase64)
                yield return new JsonObject
                {
                    ["type"] = "game_icon", ["payload"] = new JsonObject
                    {
                        ["id"] = g.Id, ["png"] = src["data:image/png;base64,".Length..]
                    }
                }.ToJsonString();
        }
    }

    /// <summary>An absolute path to an .exe, a .bat or a shortcut, without line breaks or quotes.</summary>
    public static bool IsExe(string path) =>
        path.Length is > 7 and <= 260 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '\\' &&
        (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".bat", StringComparison.OrdinalIgnoreCase) || GameTargets.IsShortcut(path))
        && path.IndexOfAny(['\r', '\n', '"']) < 0;

    /// <summary>
    /// A cheap shape check: length a multiple of four and only base64 characters. Padding position
    /// is not checked.
    /// </summary>
    private static bool IsBase64(string s) => s.Length % 4 == 0 && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '/' or '=');

    /// <summary>
    /// Empty strings count as missing, so an empty title or exePath rejects the entry.
    /// </summary>
    private static string? Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() is {Length:>0} t ? t : null : null;
}
