/*
 * Runs a ShellHub and ShellLink clients over a pipe named per test, checking what a shell hears
 * when it connects late, how its requests are handled with no control plane, what the health
 * report says about it, and how the hub treats several shells. The last tests check local session
 * expiry, the time warning and its chime without any shell. Work across the pipe happens on other
 * threads, so assertions poll with Until rather than expect results right after a call.
 */
using System.Text.Json;
using Cafe.Agent.Service;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cafe.Agent.Tests;

public class ShellPipeTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Twelve hex digits of a fresh GUID keep tests that run at once from meeting on the same pipe.
    /// </summary>
    private static string PipeName() => "CafeAgentTest." + Guid.NewGuid().ToString("N")[..12];

    private static ShellLink Link(string pipe) => new(NullLogger<ShellLink>.Instance, pipe, null);

    private static AgentMessage Message(string line) => AgentMessage.TryParse(line)!;

    /// <summary>
    /// Polls every 20 ms until the condition holds or Wait runs out, then evaluates it once more so
    /// a condition met at the deadline still counts; it returns false instead of throwing, so
    /// callers wrap it in Assert.True.
    /// </summary>
    private static async Task<bool> Until(Func<bool> condition)
    {
        var end = DateTime.UtcNow + Wait;
        while (!condition() && DateTime.UtcNow < end) await Task.Delay(20);
        return condition();
    }

    // As Program.cs joins them, with no control plane: the client never connects, so nothing the shell sends is sent.
    private static AgentClient Offline(CommandDispatcher dispatcher)
    {
        var options = new AgentOptions { ServerUrl = "http://127.0.0.1:9/" };
        // The three-argument factory throws InvalidOperationException whenever it is called;
        // nothing here gives it a working implementation.
        return new AgentClient(options, new AgentTokenClient(new HttpClient(), options, new MachineIdentity(options),
            NullLogger<AgentTokenClient>.Instance), (_, _, _) => throw new InvalidOperationException(),
            dispatcher, NullLogger<AgentClient>.Instance);
    }

    [Fact]
    public async Task Commands_reach_a_late_shell_and_its_requests_are_answered_offline_or_carried_out()
    {
        var pipe = PipeName();
        var hub = new ShellHub(NullLogger<ShellHub>.Instance, pipe);
        var sessions = new SessionCommandHandler(NullLogger<SessionCommandHandler>.Instance);
        var screens = new ScreenCommandHandler(NullLogger<ScreenCommandHandler>.Instance);
        var chat = new ChatCommandHandler(NullLogger<ChatCommandHandler>.Instance);
        var clientState = new ClientStateCommandHandler(NullLogger<ClientStateCommandHandler>.Instance);
        var dispatcher = new CommandDispatcher([sessions, screens, chat, clientState], NullLogger<CommandDispatcher>.Instance);
        var power = new CoreJobsTests.RecordingPower();
        var worker = new ShellHubWorker(hub, Offline(dispatcher), sessions, screens, chat, clientState, power);
        await worker.StartAsync(default);
        Task Dispatch(string line) => dispatcher.DispatchAsync(Message(line), default);
        // ExecuteAsync runs on the thread pool; once the hub serves a shell, every handler is joined to it.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // The first shell serves as a signal: its first status change shows the hub is serving
        // and, by the comment above, the handlers are joined, so the dispatches below come after
        // that.
        var first = Link(pipe);
        var served = new TaskCompletionSource();
        first.StatusChanged += _ => served.TrySetResult();
        _ = first.RunAsync(stop.Token);
        await served.Task.WaitAsync(Wait);

        // Before this shell: only what is kept reaches it when it connects.
        await Dispatch("""{"type":"session","payload":{"active":true,"id":7,"status":"active","leftSeconds":3600}}""");
        await Dispatch("""{"type":"screen","payload":{"locked":true}}""");
        await Dispatch("""{"type":"notice","payload":{"text":"missed","seconds":5}}""");
        await Dispatch("""{"type":"games","payload":{"items":[]}}""");
        var link = Link(pipe);
        var heard = new List<string>();
        void Add(string what) { lock (heard) heard.Add(what); }
        link.StatusChanged += s => Add($"status {s.Connected}");
        // The session was dispatched with 3600 seconds left; accepting 3591 to 3600 allows for the
        // seconds that pass before the shell hears it, so the entry reads True.
        link.SessionChanged += s => Add($"session {s.Id} {s.LeftSeconds is > 3590 and <= 3600}");
        link.ScreenChanged += s => Add($"screen {s.Locked}");
        link.NoticeReceived += n => Add($"notice {n.Text} {n.Seconds} {n.Action}");
        link.CloseAppsRequested += () => Add("close_apps");
        // Chat lines and offline replies both arrive here: a message of type chat adds its text,
        // anything else adds the request named in its payload, such as offline power_request.
        link.ChatReceived += line => Add(Message(line) is var m && m.Type == "chat"
            ? "chat " + m.Payload.GetProperty("text").GetString() : "offline " + m.Payload.GetProperty("request").GetString());
        link.StateReceived += (type, line) => Add($"state {type} {Message(line).Type}");
        _ = link.RunAsync(stop.Token);
        // Four events on connect: the hub's status, not connected since the client is offline, and
        // the three kept items.
        Assert.True(await Until(() => { lock (heard) return heard.Count == 4; }));

        // Sent with 900 seconds, this notice reaches the shell with 120, as the expected entry
        // notice hello 120 open shows.
        await Dispatch("""{"type":"notice","payload":{"text":"hello","seconds":900,"action":"open"}}""");
        await Dispatch("""{"type":"close_apps"}""");
        await Dispatch("""{"type":"chat","payload":{"text":"hi"}}""");
        Assert.True(await Until(() => { lock (heard) return heard.Count == 7; }));

        // A report is only logged, a power request is carried out here, any other request is answered offline.
        Assert.True(await link.SendDiagAsync("webview_failed", "error", "gone"));
        Assert.True(await link.SendAsync("""{"type":"power_request","payload":{"action":"sleep"}}"""));
        Assert.True(await link.SendAsync("""{"type":"chat","payload":{"text":"to staff"}}"""));
        Assert.True(await link.SendAsync("""{"type":"power_request","payload":{"action":"reboot"}}"""));
        Assert.True(await Until(() => power.Calls.Count == 1));
        Assert.True(await Until(() => { lock (heard) return heard.Count == 9; }));
        Assert.Equal(new[]
            { "status False", "session 7 True", "screen True", "state games games",
              "notice hello 120 open", "close_apps", "chat hi", "offline power_request", "offline chat" }, heard);
        Assert.Equal(["reboot 10"], power.Calls);
        await worker.StopAsync(default);
    }

    [Fact]
    public async Task Health_report_tells_what_the_shell_last_reported()
    {
        var pipe = PipeName();
        var hub = new ShellHub(NullLogger<ShellHub>.Instance, pipe);
        var health = new HealthWorker(Offline(new CommandDispatcher([], NullLogger<CommandDispatcher>.Instance)), hub);
        // With no shell heard yet, alive is false and locked is JSON null rather than false.
        var before = health.Report().Payload;
        Assert.False(before.GetProperty("alive").GetBoolean());
        Assert.Equal(JsonValueKind.Null, before.GetProperty("locked").ValueKind);

        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var serving = hub.RunAsync(stop.Token);
        var link = Link(pipe);
        // Made before the pipe is up, the report is kept and sent once the shell connects.
        await link.SendAliveAsync(locked: true, shown: false);
        _ = link.RunAsync(stop.Token);
        // LastAlive turns non-null once the hub has taken the alive report kept by the link.
        Assert.True(await Until(() => hub.LastAlive is not null));
        var report = health.Report();
        Assert.Equal("health", report.Type);
        Assert.Equal(AgentVersion.Current, report.Payload.GetProperty("version").GetString());
        Assert.Equal((true, true, false), (report.Payload.GetProperty("alive").GetBoolean(),
            report.Payload.GetProperty("locked").GetBoolean(), report.Payload.GetProperty("shown").GetBoolean()));
        stop.Cancel();
        await serving;
    }

    [Fact]
    public async Task Hub_serves_shells_at_once_and_drops_one_that_leaves()
    {
        var pipe = PipeName();
        var hub = new ShellHub(NullLogger<ShellHub>.Instance, pipe);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var serving = hub.RunAsync(stop.Token);
        // Linked to stop, so the first shell ends with the test, or alone when leaving is
        // cancelled.
        using var leaving = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        var first = Link(pipe);
        var second = Link(pipe);
        var statuses = new int[2];
        first.StatusChanged += _ => Interlocked.Increment(ref statuses[0]);
        second.StatusChanged += _ => Interlocked.Increment(ref statuses[1]);
        var firstRun = first.RunAsync(leaving.Token);
        _ = second.RunAsync(stop.Token);
        // Each gets the hub's status (not yet connected) when it connects.
        Assert.True(await Until(() => statuses[0] == 1 && statuses[1] == 1));

        leaving.Cancel();
        await firstRun;
        // A send after the link's run has ended returns false instead of throwing.
        Assert.False(await first.SendAsync("""{"type":"chat"}"""));
        // Only the remaining shell hears the new status: its count goes to two while the first
        // stays at one.
        hub.Publish(new AgentStatus(true));
        Assert.True(await Until(() => statuses[1] == 2));
        Assert.Equal(1, statuses[0]);
        stop.Cancel();
        await serving;
    }

    [Fact]
    public async Task Local_expiry_fires_after_left_time_and_grace_but_not_while_paused()
    {
        var hub = new ShellHub(NullLogger<ShellHub>.Instance, PipeName());
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var paused = new SessionInfo(true, Id: 1, Status: "paused", LeftSeconds: 0);
        hub.Publish(paused);
        var watching = hub.WatchExpiryAsync(TimeSpan.FromMilliseconds(500), stop.Token);
        await Task.Delay(1500);
        // A paused session with zero seconds left is still the same instance after 1.5 s, so no
        // time runs out while paused.
        Assert.Same(paused, hub.CurrentSession);

        var started = DateTime.UtcNow;
        // Active with one second left: expiry takes that second plus the 0.5 s grace, so it cannot
        // come before 1.5 s, and it replaces the session with SessionInfo.Expired.
        hub.Publish(paused with { Status = "active", LeftSeconds = 1 });
        Assert.True(await Until(() => hub.CurrentSession == SessionInfo.Expired));
        Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(1.5));
        stop.Cancel();
        await watching;
    }

    /// <summary>
    /// Level 0 means no warning, 1 a countdown, 2 urgent. With 600 seconds left, 299 elapsed leaves
    /// 301 and no warning, 300 leaves 300 and starts the countdown, 540 leaves 60 and turns urgent;
    /// a paused session or one with no left time gets none.
    /// </summary>
    [Theory]
    [InlineData(true, null, 600, 299, 0)]     // 301 s left
    [InlineData(true, null, 600, 300, 1)]     // 5 minutes left
    [InlineData(true, null, 600, 540, 2)]     // last minute
    [InlineData(true, "paused", 30, 0, 0)]
    [InlineData(true, null, null, 0, 0)]
    public void Time_warning_counts_down_then_turns_urgent(bool active, string? status, int? left, int elapsed, int level)
    {
        var warning = TimeWarning.Evaluate(new SessionInfo(active, Status: status, LeftSeconds: left),
            TimeSpan.FromSeconds(elapsed));
        Assert.Equal(level, warning is null ? 0 : warning.Urgent ? 2 : 1);
        if (warning is not null) Assert.Contains(level == 1 ? ":" : "секунд", warning.Text);
    }

    [Fact]
    public void Chime_sounds_once_at_countdown_and_once_at_urgent()
    {
        // With 400 seconds left, the countdown starts at 100 s elapsed (300 left) and turns urgent
        // at 340 s (60 left); stepping each second up to 419 rings only at those two points, even
        // past the end of the time.
        var chime = new WarningChime();
        var session = new SessionInfo(true, LeftSeconds: 400);
        var rings = Enumerable.Range(0, 420)
            .Where(s => chime.Next(TimeWarning.Evaluate(session, TimeSpan.FromSeconds(s))))
            .ToArray();
        Assert.Equal(new[] { 100, 340 }, rings);
        // A new session with time to spare clears the warning and re-arms the chime.
        Assert.False(chime.Next(TimeWarning.Evaluate(session, TimeSpan.Zero)));
        Assert.True(chime.Next(TimeWarning.Evaluate(session, TimeSpan.FromSeconds(100))));
    }
}
