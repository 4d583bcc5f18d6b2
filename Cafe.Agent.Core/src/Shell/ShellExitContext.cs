using System.Text.Json;

namespace Cafe.Agent.Core.Shell;

/// Shell гарах үеийн нөхцөл байдлын хүний ойлгомжтой тайлбар.
public sealed record ShellExitContext(
    TimeSpan PcUptime,                       // компьютер асаалттай хугацаа
    TimeSpan? SinceLogon,                    // нэвтэрснээс хойш
    IReadOnlyList<string> Games,             // ажиллаж байсан тоглоомууд (≤3)
    string? ShutdownBy)                      // унтраалт эхлүүлсэн процесс + төрөл, мэдэгдэж байвал
{
    /// "PC 6.2 цаг асаалттай; нэвтэрснээс 4 цаг; тоглоом: A, B; Windows унтраалт: winlogon.exe (restart)"
    public string Describe()
    {
        // Parts are joined with "; ", so the output always starts with uptime and the games part
        // is never missing.
        var parts = new List<string> { "PC " + ShellExitText.Duration(PcUptime) + " асаалттай" };
        if (SinceLogon is { } since) parts.Add("нэвтэрснээс " + ShellExitText.Duration(since));
        parts.Add(Games.Count > 0 ? "тоглоом: " + string.Join(", ", Games) : "тоглоомгүй");
        if (ShutdownBy is not null) parts.Add("Windows унтраалт: " + ShutdownBy);
        return string.Join("; ", parts);
    }

    /// Тоглоомын жагсаалтын JSON-оос одоо ажиллаж байгаа тоглоомын нэрсийг (≤3) гаргана.
    /// `isAlive` = «энэ процесс одоо ажиллаж байна».
    public static IReadOnlyList<string> LiveGames(string json, Func<ProcessRef, bool> isAlive)
    {
        try
        {
            // A JSON "null" deserializes to null, so it becomes an empty list; malformed JSON
            // falls to the catch below and also yields no games.
            var games = JsonSerializer.Deserialize<List<SavedGame>>(json, Json) ?? [];
            // Null entries and games with no processes are skipped; titles that are empty after
            // cleaning are dropped before the cap of three, so a blank title never takes a slot.
            return [.. games
                .Where(g => g is not null && g.Processes?.Any(isAlive) == true)
                .Select(g => CleanTitle(g.Title))
                .Where(t => t.Length > 0)
                .Take(MaxGames)];
        }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Web defaults match property names case-insensitively in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// @"C:\Windows\System32\winlogon.exe (1234)" + "restart" → "winlogon.exe (restart)".
    public static string? Initiator(string? process, string? type)
    {
        if (string.IsNullOrWhiteSpace(process)) return null;
        // Whatever follows " (" is the process id and is cut; a name without it is kept whole.
        string name   = process.Split(" (", 2)[0].Trim();
        // LastIndexOf returns -1 when there is no backslash, so the slice starts at 0 and a bare
        // file name passes through.
        name = CleanTitle(name[(name.LastIndexOf('\\') + 1)..]);
        string kind   = CleanTitle(type);
        return kind.Length > 0 ? name + " (" + kind + ")" : name;
    }

    // Удирдах тэмдэгтийг зайгаар сольж, ≤40 тэмдэгтээр таслана.
    private static string CleanTitle(string? text)
    {
        // Control characters become spaces so a title cannot break the one-line description.
        string t = new string((text ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        return t.Length <= MaxTitle ? t : t[..MaxTitle];
    }

    private const int MaxGames = 3, MaxTitle = 40;
}
