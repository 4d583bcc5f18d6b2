using System.Text.Json;
using Cafe.Agent.Core.Shell;

namespace Cafe.Agent.Core;

/// <summary>
/// <c>games_scan</c> <c>{requestId, hints:[{exe, title, category, arguments}]}</c>: looks for the
/// hinted games on this machine and answers <c>games_scan_result</c> <c>{requestId,
/// games:[{title, category, exePath, arguments}]}</c>, so the café can add what is installed.
/// </summary>
public sealed class GameScanCommandHandler(
    Func<AgentMessage, Task<bool>> send,
    Func<IReadOnlyList<GameHint>, IReadOnlyList<FoundGame>> scan,
    ILogger<GameScanCommandHandler> logger) : ICommandHandler
{
    public const string Type = "games_scan";
    private const string Result = "games_scan_result";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public IReadOnlyCollection<string> Types { get; } = [Type];

    /// <summary>The latest posted scan — observable in tests without sleeping.</summary>
    public Task Completion { get; private set; } = Task.CompletedTask;

    public Task HandleAsync(AgentMessage command, CancellationToken ct)
    {
        // As with the process list, a reply the page cannot match to its request is not sent.
        string? requestId = Text(command.Payload, "requestId");
        if (requestId is null || requestId.Length > 64)
        {
            logger.LogWarning("Game scan without requestId");
            return Task.CompletedTask;
        }

        List<GameHint> hints = [];
        if (command.Payload.TryGetProperty("hints", out JsonElement list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement hint in list.EnumerateArray())
            {
                // A hint without an exe name cannot be looked for.
                if (hint.ValueKind == JsonValueKind.Object && Text(hint, "exe") is { } exe)
                    hints.Add(new GameHint(exe, Text(hint, "title") ?? exe, Text(hint, "category") ?? "",
                        Text(hint, "arguments") ?? ""));
            }
        }

        // Posted: walking the drives takes long, and the shared dispatcher must not wait for it.
        Completion = Task.Run(async () =>
        {
            try
            {
                IReadOnlyList<FoundGame> games = scan(hints);
                logger.LogInformation("Game scan found {Count} of {Hints}", games.Count, hints.Count);
                await send(new AgentMessage(Result,
                    JsonSerializer.SerializeToElement(new { requestId, games }, Json)));
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                logger.LogError(e, "Game scan failed");
            }
        }, CancellationToken.None);
        return Task.CompletedTask;
    }

    private static string? Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
        && value.GetString() is { Length: > 0 } s ? s : null;
}
