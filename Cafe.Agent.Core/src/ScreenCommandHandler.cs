using System.Text.Json;
using Cafe.Agent.Core.Shell;
using Microsoft.Extensions.Logging;

namespace Cafe.Agent.Core;

/// <summary>
/// <c>screen</c> state, <c>notice</c> and <c>close_apps</c> commands. The handler
/// only parses; the agent lock screen and the notice window live in the platform
/// shell.
/// </summary>
public sealed class ScreenCommandHandler : ICommandHandler
{
    public const string Screen = "screen";
    public const string Notice = "notice";
    public const string CloseApps = "close_apps";
    private const int MaxNoticeSeconds = 120;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ILogger<ScreenCommandHandler> logger;

    public ScreenCommandHandler(ILogger<ScreenCommandHandler> logger)
    {
        this.logger = logger;
        Types = [Screen, Notice, CloseApps];
    }

    public IReadOnlyCollection<string> Types { get; }

    /// <summary>Whether the client screen is locked, as the server last declared it.</summary>
    public event Action<ScreenInfo>? ScreenChanged;

    /// <summary>A notice to show, already clamped to its longest duration.</summary>
    public event Action<NoticeInfo>? NoticeReceived;

    /// <summary>The session ended — close the client's apps.</summary>
    public event Action? CloseAppsReceived;

    /// <summary>
    /// Every command type is handled inside one try, so a malformed payload is logged and dropped
    /// instead of failing the caller; the task is always already completed.
    /// </summary>
    public Task HandleAsync(AgentMessage command, CancellationToken ct)
    {
        try
        {
            if (command.Type == CloseApps)
            {
                logger.LogInformation("Closing all apps after checkout");
                CloseAppsReceived?.Invoke();
            }
            else if (command.Type == Screen)
            {
                if (JsonSerializer.Deserialize<ScreenInfo>(command.Payload, Json) is { } screen)
                {
                    logger.LogInformation("Screen {State}", screen.Locked ? "locked" : "unlocked");
                    ScreenChanged?.Invoke(screen);
                }
            }
            else if (JsonSerializer.Deserialize<NoticeInfo>(command.Payload, Json) is { } notice)
            {
                // A notice with no text is dropped silently; otherwise Seconds is clamped, so 0 or
                // a negative becomes 1 and 500 becomes 120.
                if (!string.IsNullOrEmpty(notice.Text))
                    NoticeReceived?.Invoke(
                        notice with { Seconds = Math.Clamp(notice.Seconds, 1, MaxNoticeSeconds) });
            }
        }
        catch (JsonException ex)
        {
            logger.LogWarning("Malformed {Type} payload: {Message}", command.Type, ex.Message);
        }
        return Task.CompletedTask;
    }
}
