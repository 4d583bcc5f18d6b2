using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cafe.Agent.Tests;

public class ShellPipeTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    private static string PipeName() => "CafeAgentTest." + Guid.NewGuid().ToString("N")[..12];

    private static ShellLink Link(string pipe) => new(NullLogger<ShellLink>.Instance, pipe, null);

    private static AgentMessage Message(string line) => AgentMessage.TryParse(line)!;

    private static async Task<bool> Until(Func<bool> condition)
    {
        var end = DateTime.UtcNow + Wait;
        while (!condition() && DateTime.UtcNow < end) await Task.Delay(20);
        return condition();
    }

    [Fact]
    public async Task Late_shell_hears_every_line_and_its_lines_go_upstream()
    {
        var pipe = PipeName();
        var hub = new ShellHub(NullLogger<ShellHub>.Instance, pipe);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Published before the hub runs and before any shell: only the kept ones reach the shell.
        hub.Publish(new AgentStatus(true));
        hub.Publish(new SessionInfo(true, Id: 7, Status: "active", LeftSeconds: 3600));
        hub.Publish(new ScreenInfo(true));
        hub.PublishState(Message("""{"type":"games","payload":{"items":[]}}"""));
        hub.PublishState(Message("""{"type":"ui_bundle","payload":{"folder":"x"}}"""));
        hub.ForgetState("ui_bundle");
        var upstream = new List<AgentMessage>();
        hub.Upstream += m => { lock (upstream) upstream.Add(m); };
        var serving = hub.RunAsync(stop.Token);

        var link = Link(pipe);
        var heard = new List<string>();
        void Add(string what) { lock (heard) heard.Add(what); }
        link.StatusChanged += s => Add($"status {s.Connected}");
        link.SessionChanged += s => Add($"session {s.Id} {s.LeftSeconds is > 3590 and <= 3600}");
        link.ScreenChanged += s => Add($"screen {s.Locked}");
        link.NoticeReceived += n => Add($"notice {n.Text} {n.Seconds} {n.Action}");
        link.CloseAppsRequested += () => Add("close_apps");
        link.ChatReceived += line => Add("chat " + Message(line).Payload.GetProperty("text").GetString());
        link.StateReceived += (type, line) => Add($"state {type} {Message(line).Type}");
        _ = link.RunAsync(stop.Token);
        Assert.True(await Until(() => { lock (heard) return heard.Count == 4; }));

        hub.Publish(new NoticeInfo("hello", 30, "open"));
        hub.PublishCloseApps();
        hub.Relay(Message("""{"type":"chat","payload":{"text":"hi"}}"""));
        hub.Relay(ChatRelay.Offline("chat"));
        Assert.True(await Until(() => { lock (heard) return heard.Count == 8; }));
        Assert.Equal(new[]
            { "status True", "session 7 True", "screen True", "state games games",
             "notice hello 30 open", "close_apps", "chat hi", $"chat {OfflineText("chat")}" }, heard);

        Assert.True(await link.SendAsync("""{"type":"chat","payload":{"text":"to staff"}}"""));
        Assert.True(await link.SendDiagAsync("webview_failed", "error", "gone"));
        await link.SendAliveAsync(locked: true, shown: false);
        // Lines are read in order, so once alive is in, the two before it have been handled:
        // alive stays in the hub, the chat and the diag go upstream.
        Assert.True(await Until(() => hub.LastAlive is not null));
        Assert.Equal(new[] { "chat", "diag" }, upstream.Select(m => m.Type));
        Assert.Equal("to staff", upstream[0].Payload.GetProperty("text").GetString());
        Assert.Contains(Environment.ProcessId, hub.AlivePids());
        Assert.Equal(new ShellAlive(true, false), hub.LastAlive);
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
        Assert.False(await first.SendAsync("""{"type":"chat"}"""));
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
        _ = hub.WatchExpiryAsync(TimeSpan.FromMilliseconds(500), stop.Token);
        await Task.Delay(1500);
        Assert.Same(paused, hub.CurrentSession);

        var started = DateTime.UtcNow;
        hub.Publish(paused with { Status = "active", LeftSeconds = 1 });
        Assert.True(await Until(() => hub.CurrentSession == SessionInfo.Expired));
        Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(1.5));
    }

    private static string OfflineText(string type) => ChatRelay.Offline(type).Payload.GetProperty("text").GetString()!;

    private sealed class Power : IPowerControl
    {
        public string? Done;
        public void Shutdown(TimeSpan delay) => Done = "shutdown";
        public void Reboot(TimeSpan delay) => Done = "reboot";
    }

    [Theory]
    [InlineData("""{"type":"power_request","payload":{"action":"shutdown"}}""", "shutdown")]
    [InlineData("""{"type":"power_request","payload":{"action":"reboot"}}""", "reboot")]
    [InlineData("""{"type":"power_request","payload":{"action":"sleep"}}""", null)]
    [InlineData("""{"type":"chat","payload":{"text":"hi"}}""", null)]
    public void Unsent_page_request_is_applied_locally_or_answered_offline(string line, string? done)
    {
        var message = Message(line);
        var power = new Power();
        Assert.Contains(message.Type, ChatRelay.Upstream);
        Assert.Equal(done is not null, LocalPower.ApplyOffline(message, power));
        Assert.Equal(done, power.Done);
        // What the service relays back when the request was not applied here.
        var offline = ChatRelay.Offline(message.Type);
        Assert.Equal("offline", offline.Type);
        Assert.Equal(message.Type, offline.Payload.GetProperty("request").GetString());
        Assert.False(string.IsNullOrWhiteSpace(OfflineText(message.Type)));
    }

    [Theory]
    [InlineData(true, null, 600, 299, 0)]     // 301 s left
    [InlineData(true, null, 600, 300, 1)]     // 5 minutes left
    [InlineData(true, null, 600, 539, 1)]     // 61 s left
    [InlineData(true, null, 600, 540, 2)]     // last minute
    [InlineData(true, null, 600, 900, 2)]     // ran out, still urgent until locked
    [InlineData(true, "paused", 30, 0, 0)]
    [InlineData(false, null, 30, 0, 0)]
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
