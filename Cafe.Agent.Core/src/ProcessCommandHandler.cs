using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using Cafe.Agent.Core.Shell;

namespace Cafe.Agent.Core;

/// <summary>
/// Device management's process view: lists the processes in user sessions,
/// largest first, and marks agent processes and those UserApps keeps as
/// protected.
///
/// <c>process_kill</c> additionally terminates one named, currently visible
/// and non-protected process (restart an app, free hung memory). Name +
/// pid travel together and are re-checked directly before the kill, so a
/// pid reused in between does not hit another process.
/// </summary>
public sealed class ProcessCommandHandler : ICommandHandler
{
    public const string ListType = "processes_list";
    public const string KillType = "process_kill";
    public const string Result = "processes_result";
    public const int MaxItems = 400;

    private static readonly StringComparison Comparison = StringComparison.OrdinalIgnoreCase;

    private readonly Func<AgentMessage, Task<bool>> send;
    private readonly IProcessTable table;
    private readonly ILogger<ProcessCommandHandler> logger;

    public ProcessCommandHandler(Func<AgentMessage, Task<bool>> send, IProcessTable table,
        ILogger<ProcessCommandHandler> logger)
    {
        this.send = send;
        this.table = table;
        this.logger = logger;
        Types = new[] { ListType, KillType };
    }

    public IReadOnlyCollection<string> Types { get; }

    /// <summary>Posting the async snapshot — observable in tests without sleeping.</summary>
    public Task Completion { get; private set; } = Task.CompletedTask;

    public Task HandleAsync(AgentMessage command, CancellationToken ct)
    {
        // Posted: enumerating every process is slow, and commands queued
        // behind this handler on the shared dispatcher would wait for it.
        // Each result carries the command's requestId back.
        string? requestId = Text(command.Payload, "requestId");
        // A missing, empty or over-64-character requestId drops the command without a reply, since
        // the page could not match the answer.
        if (requestId is null || requestId.Length > 64)
        {
            logger.LogWarning("Process command without requestId");
            return Task.CompletedTask;
        }

        int? pid = command.Payload.TryGetProperty("pid", out JsonElement element)
                   && element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out int n)
            ? n : null;
        string? name = Text(command.Payload, "name");
        bool kill = command.Type == KillType;
        // Only the latest run is held in Completion; a second command replaces the reference
        // without waiting for the first.
        Completion = Task.Run(async () =>
        {
            try
            {
                string? error = kill ? Kill(pid, name) : null;
                // Fresh snapshot after the kill, so the page shows the result.
                await send(AgentMessage.TryParse(
                    ResultLine(requestId, table.List(), error))!);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                logger.LogError(e, "Process command {Type} failed", command.Type);
            }
        }, CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <summary>Visible in the device management page: a user session, and a real process.</summary>
    public static bool Shown(ProcessEntry p) => p.Pid > 4 && p.SessionId != 0;

    /// <summary>
    /// Agent processes and those UserApps keeps. The kill button must not
    /// appear for these, and Kill re-checks at command time.
    /// </summary>
    public static bool IsProtected(string name)
    {
        if (UserApps.Keep.Contains(name))
        {
            return true;
        }

        // Every binary of the agent product shares the prefix.
        return name.StartsWith("Cafe.Agent", Comparison);
    }

    // Null on success, otherwise a Result `error` code for the page.
    private string? Kill(int? pid, string? name)
    {
        // Both pid and name are required; a pid alone could hit a process that reused it.
        if (pid is null or <= 0 || name is null)
        {
            return "invalid";
        }

        // Name + pid check happens here, directly before the kill — the
        // list in the page may be seconds old.
        ProcessEntry? entry = table.List().FirstOrDefault(p => p.Pid == pid);
        if (entry is null || !string.Equals(entry.Name, name, Comparison))
        {
            return "not_found";
        }

        // Re-checked here even though the page hides the button, because the command may not come
        // from that page.
        if (!Shown(entry) || IsProtected(entry.Name))
        {
            return "protected";
        }

        try
        {
            table.Kill(entry.Pid);
            logger.LogInformation("Killed {Name} ({Pid}) from CP", entry.Name, entry.Pid);
            return null;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException
                                  or Win32Exception or NotSupportedException)
        {
            // On failure the result still carries a fresh list, together with the kill_failed
            // code.
            logger.LogWarning("Could not kill {Name} ({Pid}): {Message}", entry.Name, entry.Pid, e.Message);
            return "kill_failed";
        }
    }

    public static string ResultLine(string requestId, IReadOnlyList<ProcessEntry> processes, string? error)
    {
        JsonArray items = new();
        // Largest working set first, name as tie-breaker for a stable order, capped at MaxItems so
        // one reply stays bounded.
        foreach (ProcessEntry p in processes.Where(Shown).OrderByDescending(p => p.WorkingSetBytes).ThenBy(p => p.Name)
            .Take(MaxItems))
        {
            items.Add(new JsonObject
            {
                ["name"] = p.Name,
                ["pid"] = p.Pid,
                ["memoryKb"] = p.WorkingSetBytes / 1024,
                ["protected"] = IsProtected(p.Name)
            });
        }

        JsonObject payload = new() { ["requestId"] = requestId, ["items"] = items };
        if (error is not null)
        {
            payload["error"] = error;
        }

        return new JsonObject { ["type"] = Result, ["payload"] = payload }.ToJsonString();
    }

    /// <summary>
    /// Empty strings count as absent, like a missing or non-string property.
    /// </summary>
    private static string? Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
        && value.GetString() is { Length: > 0 } s ? s : null;
}
