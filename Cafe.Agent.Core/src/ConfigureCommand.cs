using System.Runtime.Versioning;

namespace Cafe.Agent.Core;

/// <summary>What one <c>--configure</c> command line asks for; null fields are left as they are.</summary>
internal sealed record ConfigureRequest(string? ServerUrl, string? AgentKey, bool? Kiosk, bool Remove);

/// <summary>
/// <c>--configure</c>, run by the installer or staff from an elevated prompt:
/// <c>--configure [--server-url URL] [--agent-key KEY] [--kiosk on|off]</c> stores what is given
/// and restarts the service; <c>--configure --remove</c> (component removal) lifts the kiosk
/// policies, deletes the guard task and the stored configuration.
/// </summary>
public static class ConfigureCommand
{
    private const string Switch = "--configure";

    private const string Usage =
        "Usage: --configure [--server-url URL] [--agent-key KEY] [--kiosk on|off] | --configure --remove";

    public static bool Matches(string[] args) => args.Contains(Switch, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The request in <paramref name="args"/>, or null when it is not one: an unknown switch, a
    /// missing value, a server URL that is not absolute http(s), a kiosk value other than on/off,
    /// nothing to do, or <c>--remove</c> together with anything else.
    /// </summary>
    internal static ConfigureRequest? Parse(string[] args)
    {
        string? url = null, key = null;
        bool? kiosk = null;
        var remove = false;
        for (var i = 0; i < args.Length; i++)
        {
            var value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i].ToLowerInvariant())
            {
            case Switch:
                continue;
            case "--remove":
                remove = true;
                continue;
            case "--server-url" when Uri.TryCreate(value, UriKind.Absolute, out var uri)
                                     && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps):
                url = value;
                break;
            case "--agent-key" when !string.IsNullOrWhiteSpace(value):
                key = value;
                break;
            case "--kiosk" when value is "on" or "off":
                kiosk = value == "on";
                break;
            default:
                return null;
            }
            i++; // the value just taken
        }
        if (remove) return url is null && key is null && kiosk is null ? new ConfigureRequest(null, null, null, true) : null;
        return url is null && key is null && kiosk is null ? null : new ConfigureRequest(url, key, kiosk, false);
    }

    /// <summary>0 when done, 2 for a command line that is not understood, 1 when applying it failed.</summary>
    [SupportedOSPlatform("windows")]
    public static int Run(string[] args, AgentConfigStore store, KioskLockdown lockdown, Action restart,
        Action removeGuardTask)
    {
        if (Parse(args) is not { } request)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        try
        {
            if (request.Remove)
            {
                lockdown.Apply(false);
                removeGuardTask();
                store.Remove();
                return 0;
            }
            store.Write(request.ServerUrl, request.AgentKey);
            if (request.Kiosk is { } kiosk)
                Console.WriteLine($"Kiosk {(kiosk ? "on" : "off")}: {lockdown.Apply(kiosk)} user account(s) updated");
            // The service reads its configuration and mode only at start.
            restart();
            return 0;
        }
        catch (Exception e)
        {
            // Registry access refused without elevation, a service that will not restart: reported
            // as exit code 1 for the installer rather than as a crash.
            Console.Error.WriteLine($"Configure: {e.GetType().Name}: {e.Message}");
            return 1;
        }
    }
}
