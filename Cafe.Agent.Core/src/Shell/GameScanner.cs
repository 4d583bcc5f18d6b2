namespace Cafe.Agent.Core.Shell;

/// <summary>
/// Finds where the hinted games are installed by walking folders for their executables. The walk
/// is breadth-first and bounded, so the shallowest copy wins and a huge drive cannot keep a scan
/// running forever.
/// </summary>
public static class GameScanner
{
    /// <summary>Folder levels below a root that are searched (a launcher library's game\bin\win64 sits at 7).</summary>
    public const int MaxDepth = 8;

    /// <summary>Entries (files and folders) looked at per root before its walk stops.</summary>
    private const int MaxEntries = 300_000;

    // Windows' own folders and the system's hidden stores hold no games and are large.
    private static readonly HashSet<string> Skipped = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "$Recycle.Bin", "System Volume Information", "Recovery", "$WinREAgent", "WindowsApps",
    };

    // Links and junctions are not followed: they lead back into the tree or onto other drives.
    private static readonly EnumerationOptions Options = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
    };

    /// <summary>The scan over every ready fixed drive of this machine.</summary>
    public static IReadOnlyList<FoundGame> Machine(IReadOnlyList<GameHint> hints) =>
        Scan(DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => d.RootDirectory.FullName), hints);

    /// <summary>
    /// One <see cref="FoundGame"/> per hinted exe name (matched case-insensitively; the first hint
    /// for a name wins), at the first place the walk meets it.
    /// </summary>
    public static IReadOnlyList<FoundGame> Scan(IEnumerable<string> roots, IReadOnlyList<GameHint> hints)
    {
        Dictionary<string, GameHint> wanted = new(StringComparer.OrdinalIgnoreCase);
        foreach (GameHint hint in hints) wanted.TryAdd(hint.Exe, hint);
        List<FoundGame> found = [];
        foreach (string root in roots)
        {
            int entries = 0;
            Queue<(DirectoryInfo Folder, int Depth)> queue = new([(new DirectoryInfo(root), 0)]);
            while (wanted.Count > 0 && entries < MaxEntries && queue.TryDequeue(out var next))
            {
                try
                {
                    foreach (FileSystemInfo entry in next.Folder.EnumerateFileSystemInfos("*", Options))
                    {
                        if (++entries >= MaxEntries) break;
                        if (entry is DirectoryInfo folder)
                        {
                            if (next.Depth < MaxDepth && !Skipped.Contains(folder.Name))
                                queue.Enqueue((folder, next.Depth + 1));
                        }
                        else if (wanted.Remove(entry.Name, out GameHint? hint))
                        {
                            found.Add(new FoundGame(hint.Title, hint.Category, entry.FullName, hint.Arguments));
                        }
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // The folder vanished or refused us mid-walk: its siblings are still searched.
                }
            }
        }

        return found;
    }
}
