using System.Text.Json;

namespace Cafe.Agent.Core.Shell;

/// <summary>
/// Keeps running games in %LOCALAPPDATA%\CafeAgent\running-games.json: readable and editable by hand, overwritten on every change,
/// and ignored unless it still parses - losing it only means the agent doesn't remember the games it had just launched. Records
/// without processes are dropped when loading.
/// </summary>
public sealed class FileRunningGamesStore : IRunningGamesStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string path;
    private string? written;

    public FileRunningGamesStore(string path) => this.path = path;

    /// <summary>Default location - %LOCALAPPDATA%\CafeAgent\running-games.json.</summary>
    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CafeAgent", "running-games.json");

    public IReadOnlyList<SavedGame> Load()
    {
        try
        {
            // A missing file is the normal first-run case and yields an empty list, the same as an
            // unreadable or unparsable one.
            return File.Exists(path) ? Clean(JsonSerializer.Deserialize<List<SavedGame>>(File.ReadAllText(path), Json)) : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    /// <summary>
    /// A hand-edited file can hold null entries, null titles or null process lists; nulls are
    /// stripped so callers never see them, and a game left with no processes is dropped.
    /// </summary>
    private static List<SavedGame> Clean(List<SavedGame>? games) =>
        games?.OfType<SavedGame>().Where(g => g.Processes != null)
            .Select(g => g with { Title = g.Title ?? "", Processes = [.. g.Processes.OfType<ProcessRef>()] })
            .Where(g => g.Processes.Count > 0).ToList() ?? [];

    public void Save(IReadOnlyList<SavedGame> games)
    {
        var json = JsonSerializer.Serialize(games, Json);
        // Skips the disk write when the serialized list is unchanged since the last successful
        // save, so repeated saves of the same state cost nothing.
        if (json == written) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a temp file and moving it over the target means a crash mid-write leaves
            // the old file intact rather than a truncated one.
            var temp = path + ".tmp";
            File.WriteAllText(temp, json);
            File.Move(temp, path, overwrite: true);
            // Recorded only after the move succeeds, so a failed save is retried on the next call
            // even with identical content.
            written = json;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
