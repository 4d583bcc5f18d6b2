using System.Collections.ObjectModel;
using System.Text.Json.Nodes;

namespace Cafe.Agent.Core.Shell;

/// <summary>One running game: the Launch handle the page targets, the game id it was started from, and the title.</summary>
public sealed record RunningGame(int Launch, long GameId, string Title);

/// <summary>
/// Runs games from the library as child processes and tracks each until it ends — what lets the page
/// start a game, switch to it, end it, or send it all to the taskbar.
///
/// A game that's already running is focused rather than launched a second time — a second instance
/// of the same tool is never what the page means by starting it.
/// </summary>
public sealed class GameRunner
{
    public const string Type = "running";

    private readonly IGameProcesses processes;
    private readonly IRunningGamesStore? store;
    private readonly List<RunningGame> running = [];
    private int? hidden;

    /// <summary>
    /// With a <paramref name="store"/> the running set survives an agent restart — games that
    /// ended while it was down are dropped, the rest are re-attached as they are.
    /// </summary>
    public GameRunner(IGameProcesses processes, IRunningGamesStore? store = null)
    {
        this.processes = processes;
        this.store = store;
        if (store is null)
            return;
        foreach (SavedGame saved in store.Load())
        {
            if (processes.Adopt(saved.Processes) is int launch)
                running.Add(new RunningGame(launch, saved.GameId, saved.Title));
        }

        // Saving straight after loading writes back only the games Adopt re-attached, so entries
        // for games that ended while the agent was down are gone from the store too.
        Persist();
    }

    public IReadOnlyList<RunningGame> Running => running;

    /// <summary>Starts the game — or raises the one already running — and returns its Launch handle.</summary>
    public int Launch(GameEntry game)
    {
        var existing = running.FirstOrDefault(r => r.GameId == game.Id && processes.IsAlive(r.Launch));
        // A tracked entry whose process has died does not block a new start; the stale entry stays
        // in the list until Refresh drops it, so briefly two entries can share a game id.
        if (existing is not null)
        {
            processes.Focus(existing.Launch);
            return existing.Launch;
        }

        int launch = processes.Start(game);
        running.Add(new RunningGame(launch, game.Id, game.Title));
        Persist();
        return launch;
    }

    /// <summary>Focuses a running game's window; false when no game with this Launch handle is running.</summary>
    public bool Focus(int launch) =>
        running.Any(r => r.Launch == launch) && processes.Focus(launch);

    /// <summary>
    /// Minimizes every running game's window — "Hide all". The last game minimized is remembered
    /// (defaulting to the last running game), so <see cref="RestoreHidden"/> can put it back.
    /// Returns the number of running games.
    /// </summary>
    public int HideAll()
    {
        if (running.Count == 0)
            return 0;
        int? minimized = null;
        foreach (RunningGame entry in running)
        {
            if (processes.Minimize(entry.Launch))
                minimized = entry.Launch;
        }
        // Hidden is set even when no Minimize call succeeded, falling back to the last game in
        // launch order so the toggle still has a target; with one game, launch 7, whose Minimize
        // fails, hidden becomes 7.
        hidden = minimized ?? running[^1].Launch;
        return running.Count;
    }

    /// <summary>
    /// Restores the game remembered by <see cref="HideAll"/> — the whole "Hide all" toggle in one
    /// button. False when there is nothing hidden to restore, or the game has meanwhile ended.
    /// </summary>
    public bool RestoreHidden()
    {
        if (hidden is not int launch)
            return false;
        // Cleared before focusing, so a second RestoreHidden without a new HideAll returns false
        // even when this focus failed.
        hidden = null;
        return Focus(launch);
    }

    /// <summary>Ends a running game's process tree; an unknown Launch handle is a no-op. Idempotent.</summary>
    public void Terminate(int launch)
    {
        // Refresh still runs for an unknown handle, so this call also prunes any other game that
        // ended.
        if (running.Any(r => r.Launch == launch))
            processes.Terminate(launch);
        Refresh();
    }

    /// <summary>Ends every running game's process tree.</summary>
    public void TerminateAll()
    {
        foreach (RunningGame entry in running)
            processes.Terminate(entry.Launch);
        Refresh();
    }

    /// <summary>Whether any tracked game's process has ended.</summary>
    public bool AnyEnded() => running.Any(r => !processes.IsAlive(r.Launch));

    /// <summary>Drops games whose processes have ended and releases their tracked handles; true when anything ended.</summary>
    public bool Refresh()
    {
        // Materialized first because removing from the list while enumerating the query would
        // throw.
        var ended = running.Where(r => !processes.IsAlive(r.Launch)).ToList();
        foreach (var entry in ended)
        {
            running.Remove(entry);
            // Handles are released only for games that ended, after they leave the list, so no
            // tracked entry points at a released handle.
            processes.Release(entry.Launch);
        }

        Persist();
        return ended.Count > 0;
    }

    private void Persist()
    {
        if (store is null)
            return;
        List<SavedGame> saved = [];
        // Each save snapshots the live processes, so the store reflects the current list, and an
        // empty list saves an empty set.
        saved.AddRange(running.Select(r => new SavedGame(r.GameId, r.Title, processes.Snapshot(r.Launch))));
        store.Save(new ReadOnlyCollection<SavedGame>(saved));
    }

    /// <summary>
    /// The <c>running</c> line: every running game's Launch handle, game id and title, in launch order.
    /// </summary>
    public string Line()
    {
        JsonArray items = [];
        foreach (RunningGame r in running)
        {
            // Items follow list order, which is launch order because entries are only ever
            // appended.
            items.Add(new JsonObject
            {
                ["launch"] = r.Launch,
                ["gameId"] = r.GameId,
                ["title"] = r.Title,
            });
        }
        return new JsonObject
        {
            ["type"] = Type,
            ["payload"] = new JsonObject { ["items"] = items },
        }.ToJsonString();
    }
}
