using Cafe.Agent.Core;
using System.Net;
using Cafe.Agent.Core.Shell;
using Cafe.Agent.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

// The agent: CafeAgent.Service.exe, a Windows service that holds the
// authenticated WebSocket to the control plane and executes commands.

if (OperatingSystem.IsWindows() && ConfigureCommand.Matches(args))
{
    // Appearance mode (kiosk lockdown). The service is restarted through the
    // callback so it picks the new mode up at once.
    return ConfigureCommand.Run(
        args,
        AgentConfigStore.Machine(),
        KioskLockdown.Machine(),
        RestartAgentService,
        GuardTaskRegistry.Remove);
}

// Single-instance logon-recovery companion: runs, acts, exits.
if (OperatingSystem.IsWindows() && GuardCommand.Matches(args))
{
    CrashGuard.Install(); // the guard must never show a crash popup either
    // An exception is reported on stderr as exit code 1 instead of escaping the guard process.
    try { return Guard(); }
    catch (Exception e) { Console.Error.WriteLine($"Guard: {e.GetType().Name}: {e.Message}"); return 1; }
}

// Uninstall check: exits early, before the host is built or started.
if (OperatingSystem.IsWindows() && UninstallCheckCommand.Matches(args))
{
    // Runs before the host is built, so no hosted worker starts and no connection is opened for
    // this check.
    return UninstallCheckCommand.Run(RegistryAdminModeStore.Machine());
}

if (OperatingSystem.IsWindows())
{
    // Register before any service/host work so a crash is handled by the global filter.
    CrashGuard.Install();

    // Disable Fullscreen Optimizations on our exe (HKLM) before the UI process
    // creates a window. Best-effort: an UnauthorizedAccessException / SecurityException /
    // IOException must NEVER fail service startup.
    try { FullscreenOptimizations.Enable(Microsoft.Win32.Registry.LocalMachine, false); }
    catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
    {
        // best-effort only
    }
}

// Everything below runs only in the normal service mode, because each command-line mode above
// returns first.
var builder = Host.CreateApplicationBuilder(args);

// The agent's writable state lives under ProgramData.
var agentJson = Path.Combine(AgentPaths.Root, "agent.json");

// Tighten ProgramData\CafeAgent. Soft-fail: a running agent must never
// crash because the tightening could not be applied.
try { if (OperatingSystem.IsWindows()) ProtectedFolder.Ensure(AgentPaths.Root, true); }
catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

// Only an admin-owned agent.json is trusted; a non-admin could plant or replace it.
if (File.Exists(agentJson) && OperatingSystem.IsWindows() && ProtectedFolder.OwnedByAdmins(agentJson))
{
    // reloadOnChange is off, so edits to agent.json take effect only after a service restart.
    builder.Configuration.AddJsonFile(agentJson, optional: true, reloadOnChange: false);
}

// Added after the JSON file, so registry policy values override agent.json for the same keys.
builder.Configuration.AddAgentRegistry();   // managed policy keys

// Runs as a Windows service; outside SCM the lifetime hook is a no-op, so dev still just runs.
builder.Services.AddWindowsService(o => o.ServiceName = "CafeAgent");

// Bind the Agent config section into the typed options.
builder.Services.Configure<AgentOptions>(builder.Configuration.GetSection("Agent"));
builder.Services.AddSingleton(sp => sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<AgentOptions>>().Value);

// Machine identity token client + the WebSocketConnector.
builder.Services.AddHttpClient<AgentTokenClient>(c => c.Timeout = TimeSpan.FromSeconds(15));
builder.Services.AddSingleton<IMachineIdentity, MachineIdentity>();
// The connector gets the static factory, so every connect attempt opens a new socket with the
// current bearer token.
builder.Services.AddSingleton(_ => new WebSocketConnector(ConnectClientAsync));
builder.Services.AddSingleton<PowerIntent>(_ => new PowerIntent());
// Agent:PowerEnabled defaults to true, and false swaps in a control that only logs. Both are
// wrapped so PowerIntent sees each request either way.
builder.Services.AddKeyedSingleton<IPowerControl>("raw", (sp, _) =>
    new AnnouncingPowerControl(
        builder.Configuration.GetValue("Agent:PowerEnabled", true)
            ? new WindowsPowerControl(sp.GetRequiredService<ILogger<WindowsPowerControl>>())
            : new LogOnlyPowerControl(sp.GetRequiredService<ILogger<LogOnlyPowerControl>>()),
        sp.GetRequiredService<PowerIntent>()));

// The UI bundle client has a 10-minute whole-request cap, unlike the MSI client, which has no
// total cap.
builder.Services.AddHttpClient("updates", c => c.Timeout = TimeSpan.FromMinutes(10));

// MSI needs a generous whole-file timeout; the connect phase still dies fast.
builder.Services.AddHttpClient("agent-msi", c => c.Timeout = Timeout.InfiniteTimeSpan)
    .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(10) });

// The three null arguments leave those optional dependencies unset for UpdateDownloader.
builder.Services.AddSingleton(sp => new UpdateDownloader(
    sp.GetRequiredService<IHttpClientFactory>().CreateClient("agent-msi"),
    AgentPaths.Updates,
    sp.GetRequiredService<ILogger<UpdateDownloader>>(),
    null,
    null,
    null,
    sp.GetRequiredService<DiagnosticsLog>()));
builder.Services.AddSingleton<MsiInstaller>();

// UpdateOnShutdown: the power gate; PendingPowerWorker (below) runs the sequence off power intents.
builder.Services.AddSingleton(sp => new UpdateOnShutdown(
    sp.GetRequiredKeyedService<IPowerControl>("raw"),
    sp.GetRequiredService<UpdateCommandHandler>(),
    sp.GetRequiredService<UpdateDownloader>(),
    AgentPaths.PendingPower(),
    installer: sp.GetRequiredService<MsiInstaller>(),
    logger: sp.GetRequiredService<ILogger<UpdateOnShutdown>>(),
    diagnostics: sp.GetRequiredService<DiagnosticsLog>()));
// IPowerControl resolves to the update gate, while the keyed "raw" instance is the direct control
// that the gate and PendingPowerWorker wrap.
builder.Services.AddSingleton<IPowerControl>(sp => sp.GetRequiredService<UpdateOnShutdown>());
builder.Services.AddHostedService(sp => new PendingPowerWorker(
    sp.GetRequiredKeyedService<IPowerControl>("raw"), sp.GetRequiredService<DiagnosticsLog>(),
    sp.GetRequiredService<ILogger<PendingPowerWorker>>()));

// Command handlers (registered in dispatch order).
builder.Services.AddSingleton<ICommandHandler, PowerCommandHandler>();

// Register the concrete as its own singleton, then re-export the same instance
// through the interface so command dispatch sees it once.
builder.Services.AddSingleton<SessionCommandHandler>();
// Resolving through the concrete singleton gives dispatch and direct consumers the same instance.
// A second AddSingleton<ICommandHandler, T> would build a separate copy.
builder.Services.AddSingleton<ICommandHandler>(sp => sp.GetRequiredService<SessionCommandHandler>());
builder.Services.AddSingleton<ScreenCommandHandler>();
builder.Services.AddSingleton<ICommandHandler>(sp => sp.GetRequiredService<ScreenCommandHandler>());

// Wake-on-LAN relay to the LAN.
builder.Services.AddSingleton<IWakeOnLan, UdpWakeOnLan>();

// On other platforms admin mode lives in memory and starts off, so nothing persists across
// restarts.
builder.Services.AddSingleton(_ =>
    OperatingSystem.IsWindows()
        ? (IAdminModeStore)RegistryAdminModeStore.Machine()
        : new MemoryAdminModeStore(false));                      // no Policies hive off Windows
builder.Services.AddSingleton<AdminMode>();
builder.Services.AddSingleton<ICommandHandler, AdminModeCommandHandler>();

if (OperatingSystem.IsWindows())
    builder.Services.AddHostedService<UninstallEntryWorker>();

builder.Services.AddSingleton<ICommandHandler, WakeCommandHandler>();
builder.Services.AddSingleton<ChatCommandHandler>();
builder.Services.AddSingleton<ICommandHandler>(sp => sp.GetRequiredService<ChatCommandHandler>());
builder.Services.AddSingleton<ClientStateCommandHandler>();
builder.Services.AddSingleton<ICommandHandler>(sp => sp.GetRequiredService<ClientStateCommandHandler>());
builder.Services.AddSingleton<UpdateCommandHandler>();
builder.Services.AddSingleton<ICommandHandler>(sp => sp.GetRequiredService<UpdateCommandHandler>());
builder.Services.AddHostedService<UpdateWorker>();

// UI bundle updates, landed on ProgramData by the service.
builder.Services.AddSingleton<UiUpdateCommandHandler>();
builder.Services.AddSingleton<ICommandHandler>(sp => sp.GetRequiredService<UiUpdateCommandHandler>());
builder.Services.AddSingleton(sp => new UiBundleStore(
    sp.GetRequiredService<IHttpClientFactory>().CreateClient("updates"),
    AgentPaths.Ui,
    sp.GetRequiredService<ILogger<UiBundleStore>>()));
// Registered after AgentClient and the handlers it uses, and hosted services start in registration
// order.
builder.Services.AddHostedService<UiBundleWorker>();

// Game scan with the Machine() detection set.
builder.Services.AddSingleton<ICommandHandler>(sp => new GameScanCommandHandler(
    envelope => sp.GetRequiredService<AgentClient>().SendAsync(envelope),
    Cafe.Agent.Core.Shell.GameScanner.Machine,
    sp.GetRequiredService<ILogger<GameScanCommandHandler>>()));

// Process control: list/kill.
builder.Services.AddSingleton<ICommandHandler>(sp => new ProcessCommandHandler(
    envelope => sp.GetRequiredService<AgentClient>().SendAsync(envelope),
    new SystemProcessTable(),
    sp.GetRequiredService<ILogger<ProcessCommandHandler>>()));

// The dispatcher receives every ICommandHandler in the order registered above.
builder.Services.AddSingleton<CommandDispatcher>();

// Workstation diagnostics log (events.jsonl under DiagnosticsFolder.Path).
builder.Services.AddSingleton(sp => new DiagnosticsLog(
    OperatingSystem.IsWindows()
        ? Path.Combine(Cafe.Agent.Service.DiagnosticsFolder.Path, "events.jsonl")
        : null));

// The connection and shell hub.
builder.Services.AddSingleton<AgentClient>();
// The name string is passed through as given. ShellHubWorker hosts the hub for the service
// lifetime.
builder.Services.AddSingleton(sp => new ShellHub(
    sp.GetRequiredService<ILogger<ShellHub>>(), "CafeAgent.Shell"));
builder.Services.AddHostedService<ShellHubWorker>();
builder.Services.AddHostedService<SessionSyncWorker>();

builder.Services.AddHostedService<AgentWorker>();

// Launches the UI app into the interactive session (service -> user).
builder.Services.AddHostedService<ShellLauncherWorker>();
builder.Services.AddHostedService<HealthWorker>();

if (OperatingSystem.IsWindows())
{
    builder.Services.AddHostedService<EventLogWorker>();
    // Guard companion task registration.
    builder.Services.AddHostedService<GuardTaskWorker>();
}

// Build throws on an unresolvable registration, before any hosted service starts.
var host = builder.Build();
host.Run();
// Reached only after the host stops, which always gives exit code 0.
return 0;

// CA1416: the guard body path is Windows-only by design; OperatingSystem.IsWindows()
// is already satisfied at the call site, the attribute just makes that explicit.
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
static int Guard() => GuardCommand.Run(
    new WindowsGuardHost("CafeAgent"),
    AgentPaths.PendingPower(),
    new WindowsPowerControl(Microsoft.Extensions.Logging.Abstractions.NullLogger<WindowsPowerControl>.Instance),
    new DiagnosticsLog(Path.Combine(Cafe.Agent.Service.DiagnosticsFolder.Path, "events.jsonl"), null),
    DateTimeOffset.UtcNow);

// The production WebSocket factory: a real client socket with the bearer header
// set in Options - never the URL or a query string. The connect is bounded by
// its own 30s deadline.
static async System.Threading.Tasks.Task<System.Net.WebSockets.WebSocket> ConnectClientAsync(
    Uri uri, string bearerToken, System.Threading.CancellationToken ct)
{
    // The socket is disposed on every failed connect below; only a connected socket leaves this
    // method, and the caller then owns it.
    var socket = new System.Net.WebSockets.ClientWebSocket();
    // The token goes in a request header, so it never shows up in the URI text that the timeout
    // message and logs use.
    socket.Options.SetRequestHeader("Authorization", "Bearer " + bearerToken);
    socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);

    // Linked so that either host shutdown or the 30s deadline ends the connect, and the filter
    // below can tell them apart.
    using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
    timeout.CancelAfter(TimeSpan.FromSeconds(30));
    try
    {
        await socket.ConnectAsync(uri, timeout.Token);
        return socket;
    }
    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
    {
        socket.Dispose();
        // Only the local 30s deadline becomes a TimeoutException; a cancel from the caller's token
        // falls through to the bare catch and is rethrown as cancellation.
        throw new TimeoutException($"WebSocket connect to {uri.Host} timed out");
    }
    catch { socket.Dispose(); throw; }
}

// Restart the agent service by SCM name: stop it unless already stopped or
// stopping, wait for Stopped, then start it and wait for Running.
static void RestartAgentService()
{
    // Off Windows the restart does nothing, so a configure change is only picked up at the next
    // start.
    if (!OperatingSystem.IsWindows()) return;
    using var service = new System.ServiceProcess.ServiceController("CafeAgent");
    var wait = TimeSpan.FromSeconds(30);

    // Stop is skipped when a stop is already underway, and the wait below covers both cases.
    if (service.Status != System.ServiceProcess.ServiceControllerStatus.Stopped &&
        service.Status != System.ServiceProcess.ServiceControllerStatus.StopPending)
        service.Stop();
    // WaitForStatus throws System.ServiceProcess.TimeoutException after 30s. Start is then never
    // called and the error reaches ConfigureCommand.Run.
    service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, wait);

    service.Start();
    service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, wait);
}
