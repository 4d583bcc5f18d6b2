namespace Cafe.Agent.Core.Shell;

/// Shell гарсан тухай тайлбар: гарсан код + юу болсныг нэг мөрөөр.
public static class ShellExitText
{
    /// "exit 1 — алдаатай гарсан; 42 сек ажилласан"
    public static string? Describe(ShellExit? exit)
    {
        if (exit is null) return null;
        string? why = Meaning(exit.ExitCode);
        // Codes 0–255 print in decimal; negatives and large NTSTATUS values print as 8-digit hex,
        // for example -1073741205 → 0xC000026B.
        string code = exit.ExitCode is >= 0 and < 256
            ? exit.ExitCode.ToString()
            : $"0x{(uint)exit.ExitCode:X8}";
        // An unknown code still prints, only without the " — meaning" part.
        return $"exit {code}{(why is null ? "" : " — " + why)}; {Duration(exit.Lifetime)} ажилласан";
    }

    /// Windows-оос гарч байх үед shell эхэлж чадаагүйгээс үүдсэн гаралт мөн үү:
    /// exit -1073741205 (0xC000026B).
    public static bool IsLogoff(ShellExit? exit) => exit?.ExitCode == unchecked((int)ShellExitCodes.LogoffInProgress);

    /// Exit code-ын хүний ойлгомжтой нэг мөрийн тайлбар; танигдаагүй кодод null.
    public static string? Meaning(int exitCode) => (uint)exitCode switch
    {
        0          => "өөрөө хэвийн хаагдсан",
        1          => "алдаатай гарсан эсвэл Task Manager-аар хаасан",
        ShellExitCodes.WebViewBrowserFailed => "WebView2 browser процесс унасан",
        0xFFFFFFFF => "хүчээр хаасан (Kill)",
        0xE0434352 => ".NET алдаа (unhandled exception)",
        0xC0000005 => "санах ойн алдаа (access violation)",
        0xC0000409 => "fail-fast (stack buffer overrun)",
        0xC00000FD => "stack overflow",
        0xC0000374 => "heap эвдэрсэн",
        0xC000013A => "Ctrl+C эсвэл Windows-оос гарах үед хаагдсан",
        0xC0000142 => "эхлэхдээ DLL ачаалж чадсангүй",
        0x40010004 => "гаднаас дуусгасан (Windows-оос гарах, унтрах эсвэл өөр програм)",
        ShellExitCodes.LogoffInProgress => "Windows-оос гарч байх үед эхэлж чадсангүй",
        0xC0000006 => "дискнээс уншиж чадсангүй (in-page error)",
        _          => null,
    };

    /// Хүний ойлгомжтой хугацаа: 42 сек · 5 мин · 2.5 цаг (Mongolian UI).
    public static string Duration(TimeSpan t) => t.TotalSeconds switch
    {
        < 60   => $"{Math.Max(0, (int)t.TotalSeconds)} сек",
        < 7200 => $"{(int)t.TotalMinutes} мин",
        _      => $"{t.TotalHours:0.#} цаг",
    };
}
