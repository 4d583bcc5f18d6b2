/*
 * Tests the agent's handlers for power, processes and sessions, plus game shortcut resolution and
 * version comparison, each built directly over recording or local collaborators without any
 * connection. Commands are parsed from JSON lines with AgentMessage.TryParse and passed to
 * HandleAsync. Handlers that answer do so through a send callback that the tests capture. The
 * process handler also exposes Completion, which is awaited before the reply is read.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cafe.Agent.Tests;

public class CoreJobsTests
{
    /// <summary>
    /// Records each power call with its delay in seconds, so the test can compare the exact
    /// sequence of calls.
    /// </summary>
    internal sealed class RecordingPower : IPowerControl
    {
        public readonly List<string> Calls = [];
        public void Shutdown(TimeSpan delay) => Calls.Add($"shutdown {delay.TotalSeconds}");
        public void Reboot(TimeSpan delay) => Calls.Add($"reboot {delay.TotalSeconds}");
    }

    /// <summary>
    /// The ! relies on every line in these tests being a valid typed message.
    /// </summary>
    private static AgentMessage Message(string line) => AgentMessage.TryParse(line)!;

    [Fact]
    public async Task Power_command_reaches_the_control_with_a_clamped_delay_and_opens_the_intent_window()
    {
        var power = new RecordingPower();
        var intent = new PowerIntent();
        // AnnouncingPowerControl wraps the recorder, so both the forwarded calls and the
        // PowerIntent it sets can be checked.
        var handler = new PowerCommandHandler(new AnnouncingPowerControl(power, intent),
            NullLogger<PowerCommandHandler>.Instance);

        await handler.HandleAsync(Message("""{"type":"reboot","payload":{"delaySeconds":-5}}"""), default);
        await handler.HandleAsync(Message("""{"type":"shutdown","payload":{"delaySeconds":900}}"""), default);
        await handler.HandleAsync(Message("""{"type":"reboot","payload":{"delaySeconds":"x"}}"""), default);

        // Worked cases: -5 becomes 0 and 900 becomes 600, so delays are clamped to 0 to 600
        // seconds; the non-number "x" falls back to 10.
        Assert.Equal(["reboot 0", "shutdown 600", "reboot 10"], power.Calls);
        // Expected is true after the calls, so passing a power action through the announcing
        // control marks it as intended.
        Assert.True(intent.Expected);
    }

    /// <summary>
    /// Runs one process command and returns the payload of the reply, which must have the type
    /// ProcessCommandHandler.Result.
    /// </summary>
    private static async Task<JsonElement> Processes(string line)
    {
        AgentMessage? sent = null;
        var handler = new ProcessCommandHandler(m => { sent = m; return Task.FromResult(true); },
            new SystemProcessTable(), NullLogger<ProcessCommandHandler>.Instance);
        await handler.HandleAsync(Message(line), default);
        // Awaiting Completion before reading sent lets any work the handler finishes after
        // HandleAsync returns complete first.
        await handler.Completion;
        Assert.Equal(ProcessCommandHandler.Result, sent!.Type);
        return sent.Payload;
    }

    [Fact]
    public async Task Process_list_and_kill_work_on_this_machine()
    {
        var payload = await Processes("""{"type":"processes_list","payload":{"requestId":"r1"}}""");
        // A list request echoes its requestId back and carries no error property.
        Assert.Equal("r1", payload.GetProperty("requestId").GetString());
        Assert.False(payload.TryGetProperty("error", out _));

        // Starts a real child process to get a pid that can be killed; sleep is started directly,
        // without a shell.
        using var child = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false })!;
        try
        {
            // A session-0 process is one the page never shows, so its kill is refused.
            var expected = child.SessionId != 0 ? null : "protected";
            var killed = await Processes(
                $$$"""{"type":"process_kill","payload":{"requestId":"r2","pid":{{{child.Id}}},"name":"sleep"}}""");
            // Outside session 0 the kill answers with no error and the child exits within 3
            // seconds; in session 0 the answer is protected and the child keeps running.
            Assert.Equal(expected, killed.TryGetProperty("error", out var e) ? e.GetString() : null);
            Assert.Equal(expected is null, child.WaitForExit(3000));
            // The same pid under a name it does not carry is answered not_found, whether the child
            // was killed or is still running.
            Assert.Equal("not_found", (await Processes(
                $$$"""{"type":"process_kill","payload":{"requestId":"r3","pid":{{{child.Id}}},"name":"other"}}"""))
                .GetProperty("error").GetString());
        }
        finally
        {
            // Also covers the protected case, where the child would otherwise outlive the test.
            if (!child.HasExited) child.Kill();
        }
    }

    [Theory]
    [InlineData("MSEDGEWEBVIEW2", true)]
    [InlineData("Cafe.Agent.Shell", true)]
    [InlineData("game", false)]
    public void Protected_processes(string name, bool expected) =>
        Assert.Equal(expected, ProcessCommandHandler.IsProtected(name));

    /// <summary>
    /// The session argument is raw JSON and is spliced into the payload unquoted.
    /// </summary>
    private static AgentMessage Sync(long seq, string session) =>
        Message("{\"type\":\"session_sync\",\"payload\":{\"seq\":" + seq + ",\"session\":" + session + "}}");

    [Fact]
    public async Task Session_sync_answer_is_applied_once_and_a_stale_one_ignored()
    {
        // The folder does not exist beforehand, so the log must create it for the file read below
        // to succeed.
        var log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "events.jsonl");
        var sessions = new SessionCommandHandler(NullLogger<SessionCommandHandler>.Instance, new DiagnosticsLog(log));
        var changes = new List<SessionInfo>();
        sessions.SessionChanged += changes.Add;

        // SyncRequest asks a question tagged with a seq number, and the answer is matched back by
        // that seq.
        var seq = sessions.SyncRequest().Payload.GetProperty("seq").GetInt64();
        var answer = Sync(seq, """{"active":true,"id":7,"status":"playing"}""");
        await sessions.HandleAsync(answer, default);
        // Applying the same answer a second time changes nothing, so only one SessionChanged event
        // fires.
        await sessions.HandleAsync(answer, default);
        Assert.Equal(7, sessions.Current.Id);
        Assert.Single(changes);
        // The answer differs from the session held before it, and that writes a session_drift
        // event.
        Assert.Contains("session_drift", File.ReadAllText(log));

        // A session pushed after the question makes its answer stale.
        var stale = sessions.SyncRequest().Payload.GetProperty("seq").GetInt64();
        await sessions.HandleAsync(Message("""{"type":"session","payload":{"active":false}}"""), default);
        // This seq was issued before the session push, so the answer with id 9 is ignored and the
        // pushed inactive session stays.
        await sessions.HandleAsync(Sync(stale, """{"active":true,"id":9}"""), default);
        Assert.False(sessions.Current.Active);
    }

    [Fact]
    public void Game_shortcuts_resolve_to_their_target()
    {
        var game = new GameEntry(1, "Game", "game", @"C:\Games\game.lnk", null);
        // Shortcut reader for the test: paths containing "game" resolve to an exe with arguments,
        // all others to a text file.
        Shortcut? Read(string path) => path.Contains("game")
            ? new Shortcut(@"C:\Games\game.exe", "-fullscreen", "")
            : new Shortcut(@"C:\Docs\readme.txt", "", "");

        var resolved = GameTargets.Resolve(game, Read)!;
        // The empty working directory in the shortcut comes back as null.
        Assert.Equal((@"C:\Games\game.exe", "-fullscreen", (string?)null),
            (resolved.ExePath, resolved.Arguments, resolved.WorkingDirectory));
        // A shortcut whose target is not an exe resolves to null.
        Assert.Null(GameTargets.Resolve(game with { ExePath = @"C:\Docs\doc.lnk" }, Read));
        var exe = game with { ExePath = @"C:\g.exe" };
        // An entry that already points at an exe is returned as the same instance, without being
        // read.
        Assert.Same(exe, GameTargets.Resolve(exe, Read));
        // Exists checks the shortcut's target, not the .lnk path itself.
        Assert.True(GameTargets.Exists(Read, p => p == @"C:\Games\game.exe")(game.ExePath));
    }

    [Theory]
    [InlineData("1.10.0", "1.9", 1)]
    [InlineData("1.2", "1.2.0", 0)]
    public void Versions_compare_numerically(string a, string b, int sign) =>
        Assert.Equal(sign, Math.Sign(AgentVersion.Compare(a, b)));
}
