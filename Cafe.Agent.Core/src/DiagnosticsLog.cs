using System.Text.Json;

namespace Cafe.Agent.Core;

/// <summary>
/// The workstation diagnostics log, <c>events.jsonl</c>: one JSON object a line (time, kind,
/// level, message, detail), read by staff when a machine misbehaved. Without a path nothing is
/// written; a write that fails is dropped, since diagnostics must never take the agent down.
/// </summary>
public sealed class DiagnosticsLog(string? path, TimeProvider? clock = null)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly TimeProvider time = clock ?? TimeProvider.System;
    private readonly Lock gate = new();

    public void Record(string kind, string level, string message, string? detail = null)
    {
        if (path is null) return;
        var line = JsonSerializer.Serialize(new { time = time.GetUtcNow(), kind, level, message, detail }, Json);
        try
        {
            // One writer at a time, so two events never interleave within a line.
            using var _ = gate.EnterScope();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.AppendAllText(path, line + "\n");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
