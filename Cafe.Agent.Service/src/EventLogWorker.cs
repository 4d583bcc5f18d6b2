using System.Diagnostics.Eventing.Reader;
using Cafe.Agent.Core;
using Cafe.Agent.Core.Shell;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Cafe.Agent.Service;

/// <summary>
/// Copies Windows' shutdown and restart events from the System event log into the diagnostics
/// log, so staff see who took a machine down: 1074 (a program or user asked Windows to shut down
/// or restart) and 6008 (the previous shutdown was unexpected — power cut, hard reset). The last
/// record copied is kept in the diagnostics folder, so a restart of the service copies nothing
/// twice; 6008 is written at boot, before the service runs, and is picked up on the first pass.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class EventLogWorker(DiagnosticsLog diagnostics, ILogger<EventLogWorker> logger) : BackgroundService
{
    private const int ShutdownInitiated = 1074, UnexpectedShutdown = 6008;
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(30);
    private static readonly string PositionFile = Path.Combine(DiagnosticsFolder.Path, "eventlog.position");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        long? position = null; // the last record copied, as written to the position file
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // On the very first run only what happens from now on is copied, not the
                    // machine's history.
                    var copied = Copy(position ?? Saved() ?? Newest());
                    if (copied != position)
                    {
                        Directory.CreateDirectory(DiagnosticsFolder.Path);
                        File.WriteAllText(PositionFile, copied.ToString());
                        position = copied;
                    }
                }
                catch (Exception e) when (e is EventLogException or IOException or UnauthorizedAccessException)
                {
                    logger.LogWarning("System event log not copied: {Message}", e.Message);
                }
                await Task.Delay(Every, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    /// <summary>Records the matching events after record <paramref name="after"/>; returns the last one's id.</summary>
    private long Copy(long after)
    {
        using var reader = new EventLogReader(new EventLogQuery("System", PathType.LogName,
            $"*[System[(EventID={ShutdownInitiated} or EventID={UnexpectedShutdown}) and EventRecordID > {after}]]"));
        for (var record = reader.ReadEvent(); record is not null; record = reader.ReadEvent())
        {
            using (record)
            {
                if (record.Id == ShutdownInitiated)
                    diagnostics.Record("windows_shutdown", "info", "Windows shutdown: " + (Initiator(record) ?? "unknown"),
                        $"at {record.TimeCreated:O}; user {Property(record, 6)}; {Property(record, 2)}");
                else
                    diagnostics.Record("windows_shutdown", "warn", "Unexpected shutdown", record.FormatDescription());
                after = record.RecordId ?? after;
            }
        }
        return after;
    }

    /// <summary>
    /// Who asked for the latest shutdown or restart within <paramref name="within"/> (event 1074's
    /// process and type), or null when nobody did.
    /// </summary>
    internal static string? LastShutdownBy(TimeSpan within)
    {
        using var reader = new EventLogReader(new EventLogQuery("System", PathType.LogName,
            $"*[System[EventID={ShutdownInitiated} and TimeCreated[timediff(@SystemTime) <= {(long)within.TotalMilliseconds}]]]")
        { ReverseDirection = true });
        using var record = reader.ReadEvent();
        return record is null ? null : Initiator(record);
    }

    // Event 1074 carries the process as its first property and the shutdown type as its fifth.
    private static string? Initiator(EventRecord record) =>
        ShellExitContext.Initiator(Property(record, 0), Property(record, 4));

    private static string? Property(EventRecord record, int index) =>
        index < record.Properties.Count ? record.Properties[index].Value?.ToString() : null;

    private static long? Saved() =>
        File.Exists(PositionFile) && long.TryParse(File.ReadAllText(PositionFile), out var saved) ? saved : null;

    private static long Newest()
    {
        using var reader = new EventLogReader(new EventLogQuery("System", PathType.LogName) { ReverseDirection = true });
        using var record = reader.ReadEvent();
        return record?.RecordId ?? 0;
    }
}
