/*
 * Tests code that runs outside the agent's connection: the guard command that mends the agent's
 * service and carries out a pending power action, the uninstall check, the configure command-line
 * parser, and the shell launcher's restart and exit logging. Each piece reaches its environment
 * through small interfaces, delegates or paths. The tests therefore pass in recording fakes and
 * temporary files and check the calls made, the exit codes and the events written.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cafe.Agent.Tests;

public class ServiceGlueTests
{
    /// <summary>
    /// A guard host whose state, auto-start flag and installer flag are fixed for each case; fixing
    /// auto-start is recorded as fix and starting as start.
    /// </summary>
    private sealed class Host(GuardServiceState state, bool auto, bool busy) : IGuardHost
    {
        public readonly List<string> Calls = [];
        public GuardServiceState State() => state;
        public bool AutoStart() => auto;
        public void SetAutoStart() => Calls.Add("fix");
        public void Start() => Calls.Add("start");
        public bool InstallerBusy() => busy;
    }

    private sealed class Power : IPowerControl
    {
        public readonly List<string> Calls = [];
        public void Shutdown(TimeSpan delay) => Calls.Add("shutdown");
        public void Reboot(TimeSpan delay) => Calls.Add("reboot");
    }

    /// <summary>
    /// Cases: stopped with auto-start is only started, stopped without it is fixed then started,
    /// running is only fixed, stopping or missing gets nothing, and a busy installer holds
    /// everything back.
    /// </summary>
    [Theory]
    [InlineData(GuardServiceState.Stopped, true, false, "start")]
    [InlineData(GuardServiceState.Stopped, false, false, "fix start")]
    [InlineData(GuardServiceState.Running, false, false, "fix")]
    [InlineData(GuardServiceState.Stopping, true, false, "")]
    [InlineData(GuardServiceState.Missing, false, false, "")]
    [InlineData(GuardServiceState.Stopped, false, true, "")]
    public void Guard_mends_the_service_and_carries_out_a_pending_power_action(
        GuardServiceState state, bool auto, bool busy, string calls)
    {
        // The folder is fresh, so the pending file exists only once Record writes it.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "pending-power.json");
        var store = new PendingPowerStore(path);
        var now = DateTimeOffset.UtcNow;
        // Recorded past the start grace, so only a busy installer holds it back.
        store.Record("shutdown", TimeSpan.Zero, now - TimeSpan.FromMinutes(2));
        var host = new Host(state, auto, busy);
        var power = new Power();

        // Run returns 0 in each case.
        Assert.Equal(0, GuardCommand.Run(host, store, power, new DiagnosticsLog(null), now));

        Assert.Equal(calls, string.Join(" ", host.Calls));
        Assert.Equal(busy ? [] : ["shutdown"], power.Calls);
        // A carried-out action removes its pending file; a busy installer leaves both the file and
        // the power control untouched.
        Assert.Equal(busy, File.Exists(path));
    }

    /// <summary>
    /// An admin store with a fixed value, whose Save does nothing.
    /// </summary>
    private sealed class AdminStore(bool enabled) : IAdminModeStore
    {
        public bool Load() => enabled;
        public void Save(bool value) { }
    }

    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 1)]
    public void Uninstall_is_allowed_only_in_admin_mode(bool admin, int code)
    {
        Assert.True(UninstallCheckCommand.Matches(["--uninstall-check"]));
        // Run exits 0 in admin mode and 1 otherwise.
        Assert.Equal(code, UninstallCheckCommand.Run(new AdminStore(admin)));
    }

    [Theory]
    [InlineData("--configure --server-url https://cp.local:8443/ --agent-key K1", "https://cp.local:8443/", "K1", null, false)]
    [InlineData("--configure --kiosk off", null, null, false, false)]
    [InlineData("--configure --remove", null, null, null, true)]
    public void Configure_reads_its_switches(string line, string? url, string? key, bool? kiosk, bool remove)
    {
        var args = line.Split(' ');
        Assert.True(ConfigureCommand.Matches(args));
        // ConfigureRequest is compared by value: the URL, the key, kiosk as on/off or null when
        // not given, and remove.
        Assert.Equal(new ConfigureRequest(url, key, kiosk, remove), ConfigureCommand.Parse(args));
    }

    [Theory]
    [InlineData("--configure")]
    [InlineData("--configure --kiosk maybe")]
    [InlineData("--configure --server-url cp.local")]
    [InlineData("--configure --remove --kiosk on")]
    public void Configure_refuses_a_command_line_it_does_not_understand(string line) =>
        Assert.Null(ConfigureCommand.Parse(line.Split(' ')));

    /// <summary>
    /// The first Start returns pid 7 already ended with firstExit; the second returns pid 8, whose
    /// task never completes, and signals Restarted.
    /// </summary>
    private sealed class ShellHost(int firstExit) : IShellHost
    {
        public readonly TaskCompletionSource Restarted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private int starts;

        // What the hub lists: the first shell's pid from its start on, also after it ended.
        public IReadOnlyCollection<int> Alive() => starts > 0 ? [7] : [];

        public ShellProcess? Start()
        {
            // The first shell ends at once; the second one stays.
            if (++starts == 1) return new ShellProcess(7, Task.FromResult(firstExit));
            Restarted.TrySetResult();
            return new ShellProcess(8, new TaskCompletionSource<int>().Task);
        }

        public ShellExitContext Context() => new(TimeSpan.FromHours(1), null, [], null);
    }

    /// <summary>
    /// Exit code 1 is logged at info when relaxed and at error otherwise, and 0xC000026B is logged
    /// at info even when not relaxed.
    /// </summary>
    [Theory]
    [InlineData(true, 1, "info")]
    [InlineData(false, unchecked((int)0xC000026B), "info")]
    [InlineData(false, 1, "error")]
    public async Task Launcher_restarts_an_ended_shell_and_fails_it_only_when_unexpected(
        bool relaxed, int code, string level)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "events.jsonl");
        var host = new ShellHost(code);
        // The hub still lists the ended shell's pid; that must not hold the restart back.
        var launcher = new ShellLauncher(host, NullLogger<ShellLauncher>.Instance, logWriter: new DiagnosticsLog(path),
            adminMode: () => false, alivePids: host.Alive, relaxed: () => relaxed);
        using var stop = new CancellationTokenSource();
        var run = launcher.RunAsync(stop.Token);

        await host.Restarted.Task.WaitAsync(TimeSpan.FromSeconds(5));
        stop.Cancel();
        await run.WaitAsync(TimeSpan.FromSeconds(5));

        // Exactly one event line is written, for the first shell; Single fails if there are more.
        var line = JsonDocument.Parse(File.ReadAllLines(path).Single()).RootElement;
        Assert.Equal("shell_exit", line.GetProperty("kind").GetString());
        Assert.Equal(level, line.GetProperty("level").GetString());
        // The message names the exit code: 1 as written, and the other value in hex.
        Assert.StartsWith($"exit {(code == 1 ? "1" : "0xC000026B")}", line.GetProperty("message").GetString());
    }
}
