using System.Text.Json;
using Cafe.Agent.Core.Shell;
using Microsoft.Extensions.Logging;

namespace Cafe.Agent.Core;

/// <summary>
/// <c>session</c> — the client's current session — and the PC's half of reconciling it.
/// <para>
/// <c>session_sync</c> reconciles the session the PC shows with the server's record.
/// The PC asks with what it currently shows and a sequence number; the server's answer
/// is applied only if it answers that question and nothing else arrived in between.
/// </para>
/// </summary>
public sealed class SessionCommandHandler : ICommandHandler
{
    public const string Session = "session";
    public const string Sync = "session_sync";

    /// <summary>How many state changes are kept to send with a correction.</summary>
    private const int HistorySize = 12;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ILogger<SessionCommandHandler> logger;
    private readonly Lock gate = new();
    private readonly Queue<string> history = new();
    private long received;
    private long seq;
    private long pendingSeq;
    private long pendingMark;

    /// <summary>Where a session-state change is remembered, so a correction can say what was already known.</summary>
    private readonly DiagnosticsLog? diagnostics;

    public SessionCommandHandler(ILogger<SessionCommandHandler> logger, DiagnosticsLog? diagnostics = null)
    {
        this.logger = logger;
        this.diagnostics = diagnostics;
        Types = [Session, Sync];
    }

    public IReadOnlyCollection<string> Types { get; }

    /// <summary>Raised when the client's session changes.</summary>
    public event Action<SessionInfo>? SessionChanged;

    /// <summary>The session last given to the client.</summary>
    public SessionInfo Current { get { using var _ = gate.EnterScope(); return current; } }

    /// <summary>
    /// Adds ordinary client context to the history a correction reports, so it shows
    /// more than session writes.
    /// </summary>
    public void Note(string text) { using var _ = gate.EnterScope(); Remember(text); }

    /// <summary>
    /// The question sent to the server: the session the PC currently shows, tagged
    /// with a sequence number so only the answer to this question is applied.
    /// </summary>
    public AgentMessage SyncRequest()
    {
        using var _ = gate.EnterScope();
        // Each question gets a fresh number, and the count of session events received so far is
        // recorded; an answer is applied only if both still match when it arrives.
        pendingSeq = ++seq;
        pendingMark = received;
        return new AgentMessage(Sync, JsonSerializer.SerializeToElement(
            new
            {
                active = current.Active,
                id = current.Id,
                status = current.Status,
                seq = pendingSeq,
            },
            Json));
    }

    public Task HandleAsync(AgentMessage command, CancellationToken ct)
    {
        if (command.Type == Sync)
        {
            Correct(command.Payload);
            return Task.CompletedTask;
        }

        var info = Parse(command.Payload);
        if (info is null) return Task.CompletedTask;

        logger.LogInformation("Session {State}", Describe(info));
        using (gate.EnterScope())
        {
            current = info;
            // Bumping the count here makes any sync answer still in flight stale, because a pushed
            // session event is newer than that answer.
            received++;
            Remember(Describe(info));
        }
        SessionChanged?.Invoke(info);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Adopts the server's record and says what the PC thought it had.
    /// <para>
    /// Only if nothing has arrived since the question was asked: a session event already
    /// applied is newer than the answer, and applying the answer would revert to older
    /// facts.
    /// </para>
    /// </summary>
    private void Correct(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("seq", out var seqEl)
            || !seqEl.TryGetInt64(out var id)
            || !payload.TryGetProperty(Session, out var sessionEl)
            || Parse(sessionEl) is not { } synced)
        {
            logger.LogWarning("Malformed session_sync payload");
            return;
        }

        SessionInfo was;
        string what;
        using (gate.EnterScope())
        {
            // A mismatched number, a second answer to the same question, or any session event
            // since the question leaves the PC's state untouched without logging.
            if (id != pendingSeq || received != pendingMark) return;
            // Clearing the pending number means a repeated answer is ignored.
            pendingSeq = 0;

            was = current;
            // The history is captured before the correction is remembered, so the report shows
            // only what the PC knew beforehand.
            what = string.Join("\n", history);
            current = synced;
            // Also counts as a received change, so a later answer to an older question cannot
            // overwrite this one.
            received++;
            Remember("sync → " + Describe(synced));
        }

        var message = $"PC showed {Describe(was)}, server has {Describe(synced)} — corrected";
        logger.LogWarning("Session drift: {Message}", message);
        diagnostics?.Record("session_drift", "warn", message, what);
        // Events are raised outside the lock, so a handler that calls back into Current or Note
        // cannot deadlock.
        SessionChanged?.Invoke(synced);
    }

    private SessionInfo? Parse(JsonElement payload)
    {
        try
        {
            return JsonSerializer.Deserialize<SessionInfo>(payload, Json);
        }
        catch (JsonException ex)
        {
            logger.LogWarning("Malformed session payload: {Message}", ex.Message);
            return null;
        }
    }

    private void Remember(string text)
    {
        history.Enqueue($"{DateTimeOffset.UtcNow:HH:mm:ss.fff}Z {text}");
        while (history.Count > HistorySize) history.Dequeue();
    }

    private SessionInfo current = SessionInfo.None;

    private static string Describe(SessionInfo s) =>
        s.Active ? $"#{s.Id} {s.Type} {s.Status}" : "none";
}
