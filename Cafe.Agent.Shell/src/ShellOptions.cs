using System.IO;

namespace Cafe.Agent.Shell;

/// <summary>
/// How the shell was started: the installed <c>ui</c> folder it serves, whether it is the
/// café's locked-down kiosk, and a page address to load instead during development.
/// </summary>
public sealed record ShellOptions(string UiFolder, bool Kiosk, Uri? UiUrl)
{
    /// <summary>
    /// Reads <c>--kiosk</c> and <c>--ui-url URL</c>; the folder is <c>ui</c> beside the exe.
    /// Anything else is ignored, so a stray argument never keeps the kiosk from starting.
    /// </summary>
    public static ShellOptions Parse(IReadOnlyList<string> args, string baseDirectory)
    {
        var kiosk = false;
        Uri? url = null;
        for (var i = 0; i < args.Count; i++)
        {
            var value = i + 1 < args.Count ? args[i + 1] : null;
            switch (args[i])
            {
            case "--kiosk":
                kiosk = true;
                break;
            case "--ui-url" when value is not null:
                url = Uri.TryCreate(value, UriKind.Absolute, out var parsed) ? parsed : null;
                i++;
                break;
            }
        }
        return new ShellOptions(Path.Combine(baseDirectory, "ui"), kiosk, url);
    }
}
