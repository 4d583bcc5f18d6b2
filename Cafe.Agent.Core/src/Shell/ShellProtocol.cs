using System.Text.Json;
using Cafe.Agent.Core.Connection;

namespace Cafe.Agent.Core.Shell;

/// <summary>
/// The lines of the shell pipe, one <see cref="AgentMessage"/> per line. The service sends the
/// same lines the page gets (<c>status</c>, <c>session</c>, <c>screen</c>, <c>notice</c>,
/// <c>close_apps</c>, chat and state lines), so the shell can hand them on unchanged; the shell
/// sends the page's upstream requests, its own <c>alive</c> and <c>diag</c> reports.
/// </summary>
public static class ShellProtocol
{
    internal const string Status = "status";
    internal const string Alive = "alive";
    internal const string Diag = "diag";

    /// <summary>How often a shell says it is alive; the hub counts a shell alive for a few of these.</summary>
    public static readonly TimeSpan AliveEvery = TimeSpan.FromSeconds(10);

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string StatusLine(AgentStatus status) => Line(Status, status);
    public static string SessionLine(SessionInfo session) => Line(SessionCommandHandler.Session, session);
    public static string ScreenLine(ScreenInfo screen) => Line(ScreenCommandHandler.Screen, screen);
    public static string NoticeLine(NoticeInfo notice) => Line(ScreenCommandHandler.Notice, notice);
    internal static string CloseAppsLine() => Line(ScreenCommandHandler.CloseApps, new { });

    /// <summary><c>alive</c>: this shell process, whether it shows the lock screen and whether its window is shown.</summary>
    internal static string AliveLine(int pid, bool locked, bool shown) => Line(Alive, new { pid, locked, shown });

    /// <summary><c>diag</c>: an event the shell wants in the workstation diagnostics.</summary>
    internal static string DiagLine(string kind, string level, string message) => Line(Diag, new { kind, level, message });

    internal static string Line<T>(string type, T payload) =>
        new AgentMessage(type, JsonSerializer.SerializeToElement(payload, Json)).ToLine();
}

/// <summary>
/// The page's requests that the shell hands to the service for the control plane, and the answer
/// the page gets when the control plane cannot be reached.
/// </summary>
public static class ChatRelay
{
    internal const string Chat = "chat";
    /// <summary>The page asks to shut down or restart the PC: <c>{"action":"shutdown"|"reboot"}</c>.</summary>
    internal const string PowerRequest = "power_request";
    /// <summary>The service's answer to a request that did not reach the control plane.</summary>
    internal const string OfflineType = "offline";

    /// <summary>The page message types the shell forwards to the service.</summary>
    public static readonly IReadOnlySet<string> Upstream = new HashSet<string> { Chat, PowerRequest };

    /// <summary>
    /// <c>{"type":"offline","payload":{"request":type,"text":…}}</c> — what the page shows when the
    /// request of that type could not be sent.
    /// </summary>
    public static AgentMessage Offline(string type) =>
        new(OfflineType, JsonSerializer.SerializeToElement(new
        {
            request = type,
            text = type == Chat
                ? "Сервертэй холбогдож чадсангүй — мессеж илгээгдсэнгүй. Түр хүлээгээд дахин оролдоно уу."
                : "Сервертэй холбогдож чадсангүй. Ажилтанд хандана уу.",
        }, ShellProtocol.Json));
}

/// <summary>A page power request carried out on the PC itself when the control plane is unreachable.</summary>
public static class LocalPower
{
    // The same short wait the control plane's power commands get by default: time to see it coming.
    private static readonly TimeSpan Delay = TimeSpan.FromSeconds(10);

    /// <summary>True when the message was a page power request, which is then applied through <paramref name="power"/>.</summary>
    public static bool ApplyOffline(AgentMessage message, IPowerControl power)
    {
        if (message.Type != ChatRelay.PowerRequest
            || message.Payload.ValueKind != JsonValueKind.Object
            || !message.Payload.TryGetProperty("action", out var action)) return false;
        switch (action.ValueKind == JsonValueKind.String ? action.GetString() : null)
        {
        case PowerCommandHandler.Shutdown: power.Shutdown(Delay); return true;
        case PowerCommandHandler.Reboot: power.Reboot(Delay); return true;
        // An unknown action is not a power request this PC can carry out; the page hears it is offline.
        default: return false;
        }
    }
}
