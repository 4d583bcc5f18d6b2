namespace Cafe.Agent.Core.Shell;

/// <summary>
/// A library entry may name a shortcut instead of an executable. These rules look through the
/// shortcut to what it starts, with the shortcut reader passed in so they stay testable.
/// </summary>
public static class GameTargets
{
    public static bool IsShortcut(string path) => path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The entry as it is to be started: a non-shortcut as it is; a shortcut as its target,
    /// arguments and working directory, or null when it has no .exe or .bat target.
    /// </summary>
    public static GameEntry? Resolve(GameEntry game, Func<string, Shortcut?> read)
    {
        if (!IsShortcut(game.ExePath)) return game;
        if (Target(read, game.ExePath) is not { } link) return null;
        // An empty working directory leaves the start to fall back to the target's folder.
        return game with
        {
            ExePath = link.Target,
            Arguments = link.Arguments,
            WorkingDirectory = link.WorkingDirectory.Length > 0 ? link.WorkingDirectory : null,
        };
    }

    /// <summary>Whether a library path can be started: a shortcut counts by its target.</summary>
    public static Func<string, bool> Exists(Func<string, Shortcut?> read, Func<string, bool> fileExists) =>
        path => IsShortcut(path)
            ? Target(read, path) is { } link && fileExists(link.Target)
            : fileExists(path);

    /// <summary>The icon of a library path: a shortcut shows its target's.</summary>
    public static Func<string, string?> Icon(Func<string, Shortcut?> read, Func<string, string?> dataUrl) =>
        path => IsShortcut(path)
            ? Target(read, path) is { } link ? dataUrl(link.Target) : null
            : dataUrl(path);

    private static Shortcut? Target(Func<string, Shortcut?> read, string path) =>
        read(path) is { } link
        && (link.Target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || link.Target.EndsWith(".bat", StringComparison.OrdinalIgnoreCase))
            ? link
            : null;
}
