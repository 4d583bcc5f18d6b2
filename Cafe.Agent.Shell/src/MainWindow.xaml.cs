/*
 * Hosts the café client page in a WebView2 control and connects it to the background service over
 * a ShellLink pipe. It also moves the window between locked and unlocked presentation as session
 * and screen state arrive. The constructor sets up kiosk upkeep, warning overlays and the startup
 * mode, and the Loaded handler then runs StartAsync. StartAsync initialises WebView2, maps the
 * page folder to a virtual host, wires page and link events onto the dispatcher, and starts the
 * polling timers and the link. The latest session, screen, status and per-type state lines are
 * cached in fields and replayed whenever the page posts a message. A service-prepared UI bundle is
 * staged by OfferUi, switched in by TickUi only when UiSelection allows it, and dropped back to
 * the bundled folder if the new page does not report "ready" in time.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using Cafe.Agent.Core;
using Cafe.Agent.Core.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cafe.Agent.Shell;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Virtual host the page is served from. StartUri is built from it, and NavigationStarting
    /// cancels any navigation whose authority differs from StartUri's.
    /// </summary>
    const string UiHost = "ui.cafe.local";
    /// <summary>
    /// Window after which resumeTimer ends the passive resume state with locked mode if no session
    /// has arrived by then.
    /// </summary>
    static readonly TimeSpan ResumeLimit = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Passed as the insert-after handle to SetWindowPos, where the value 1 is HWND_BOTTOM: the
    /// window goes to the bottom of the Z order.
    /// </summary>
    static readonly nint HwndBottom = new(1);
    /// <summary>
    /// Built once from GameTargets with the shortcut reader and File.Exists. It gates which games
    /// are listed and whether a launch request is honoured.
    /// </summary>
    static readonly Func<string, bool> GameExists =
        GameTargets.Exists(WindowsShortcuts.Read, File.Exists);
    /// <summary>
    /// Built once, like GameExists, and turns a game path into icon text through GameIcons.DataUrl,
    /// resolving shortcuts via WindowsShortcuts.Read.
    /// </summary>
    static readonly Func<string, string?> GameIcon =
        GameTargets.Icon(WindowsShortcuts.Read, GameIcons.DataUrl);
    readonly ShellOptions options;
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Cached so the page can be brought up to date at any time. They are replaced on every
    /// SessionChanged or ScreenChanged and re-posted on every page message.
    /// </summary>
    SessionInfo lastSession = SessionInfo.None;
    ScreenInfo lastScreen = ScreenInfo.Unlocked;
    /// <summary>
    /// Holds only the newest line for each state type from the service, so the replay sends one
    /// line per type.
    /// </summary>
    readonly Dictionary<string, string> lastState = new();
    readonly QuickLinkGuard quickLinks = new();
    /// <summary>
    /// Restarted on each SessionChanged, so its elapsed time is the age of lastSession. That age is
    /// used both for TimeWarning and for lastSession.After in the replay.
    /// </summary>
    readonly Stopwatch sinceSession = Stopwatch.StartNew();
    /// <summary>
    /// Started only in kiosk mode. Each one-second tick restores a hidden window and, while locked,
    /// fights to keep the lock screen in front.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer front = new()
    {
        Interval = TimeSpan.FromSeconds(1),
    };
    /// <summary>
    /// Warning overlay. noticeWindow is stacked below it by reading its Bottom.
    /// </summary>
    readonly OverlayWindow warning = new(26, () => 24);
    readonly WarningChime chime = new();
    readonly NoticeOverlay notice = new();
    readonly OverlayWindow noticeWindow;
    readonly System.Windows.Threading.DispatcherTimer warningTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1),
    };
    readonly ScreenMode mode = new();
    readonly GameLibrary games = new();
    readonly LockWallpaper wallpaper = new();
    /// <summary>
    /// Passed to games.IconLines on every games update and kept across updates.
    /// </summary>
    readonly HashSet<long> sentIcons = new();
    /// <summary>
    /// Running is read during construction, so it can already be non-empty when the window is
    /// built; that sends kiosk startup into ResumeBehindGames.
    /// </summary>
    readonly GameRunner runner = new(new WindowsGameProcesses(), new FileRunningGamesStore(FileRunningGamesStore.DefaultPath));
    /// <summary>
    /// Slow two-second poll that refreshes the running-games list whether or not anything ended.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer runningTimer = new()
    {
        Interval = TimeSpan.FromSeconds(2),
    };
    /// <summary>
    /// Fast 300 ms check that refreshes only when a game is running and runner.AnyEnded reports an
    /// exit, so exits reach the page sooner than the two-second poll would.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer exitTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(300),
    };
    /// <summary>
    /// Started only by ResumeBehindGames; its first tick calls EndResume(false).
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer resumeTimer = new()
    {
        Interval = ResumeLimit,
    };
    ShellLink? link;
    /// <summary>
    /// True from ResumeBehindGames until EndResume. While set, the front timer and KeepShown leave
    /// the window alone, and SessionChanged ends the resume instead of calling ApplyMode.
    /// </summary>
    bool resuming;
    /// <summary>
    /// Created only in kiosk mode and null otherwise, hence the null checks where they are used.
    /// </summary>
    readonly InputLock? keyboard;
    readonly Backdrop? backdrop;
    readonly Stopwatch sinceStart = Stopwatch.StartNew();
    readonly string bundledUi;  // суулгаач-ийн тогтоосон ui — үргэлж үлдэнэ
    /// <summary>
    /// Version of the UI currently mapped to UiHost. It is put into StartUri's query and reported
    /// to the service in ui_state.
    /// </summary>
    long uiVersion;
    (string folder, UiVersionInfo info)? uiPending;
    (long version, Stopwatch sw)? uiAwaiting;     // сонгосон UI ачаалаад "ready" хүлээж байна
    readonly HashSet<long> uiBanned = new();      // ready өгөөгүй шинэ хувилбарууд
    /// <summary>
    /// Drives TickUi every two seconds once WebView2 has been initialised in StartAsync.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer uiTimer = new()
    { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Previous connection state. ReportUi is re-sent only on a change from disconnected to
    /// connected.
    /// </summary>
    bool agentConnected;
    /// <summary>
    /// Last status line posted to the page; stays null until the first StatusChanged.
    /// </summary>
    string? lastStatus;

    /// <summary>
    /// Fields used by the handlers must be set before InitializeComponent and the startup mode
    /// choice. WebView2 work waits for Loaded.
    /// </summary>
    public MainWindow(ShellOptions options)
    {
        this.options = options;
        bundledUi = options.UiFolder;
        // The bundled folder's version is the starting value and the version TickUi falls back to.
        uiVersion = UiVersionFile.Read(bundledUi).Version;
        // The notice sits 12 units below the warning's bottom edge when a warning is shown,
        // otherwise at 24. For example, a warning bottom of 60 puts the notice at 72.
        noticeWindow = new OverlayWindow(
            22, () => warning.Bottom is { } bottom ? bottom + 12 : 24);
        InitializeComponent();
        if (options.Kiosk)
        {
            try
            {
                // Registry failures from access, security or I/O are swallowed, so kiosk startup
                // continues without the setting.
                FullscreenOptimizations.Enable(Registry.CurrentUser, true);
            }
            catch (Exception exc) when (exc is UnauthorizedAccessException or
                System.Security.SecurityException or IOException) { }
            keyboard = new InputLock();
            backdrop = new Backdrop();
            // The backdrop's menu request only activates the window when unlocked.
            backdrop.MenuRequested += () =>
            {
                if (!mode.Locked) Activate();
            };
            front.Tick += (_, _) =>
            {
                KeepShown();
                // KeepShown runs first; during resume nothing else on this tick may move the
                // window.
                if (resuming) return;
                if (mode.Locked && !IsActive)
                {
                    // Түгжээтэй үед гадны цонхнуудыг хураагаад хаалтыг урд гаргана.
                    var minimized = LockFront.MinimizeForeign();
                    Topmost = true;
                    Activate();
                    // When Bring fails, the tick returns before lockedBehind is reset, so
                    // consecutive failures keep counting in ReportLockedBehind.
                    if (!LockFront.Bring(this))
                    {
                        ReportLockedBehind(minimized);
                        return;
                    }
                }
                // Reached on any tick where the lock is not failing to come forward, so the
                // failure count restarts from zero.
                lockedBehind = 0;
                // Цэс idle үедээ минимize болдог — ядаргаатай.
                // Зөвхөн тоглоом нээгээгүй, урд нь ажлын ширээ байгаа
                // үед л сэргээнэ.
                if (!mode.Locked && !IsActive && runner.Running.Count == 0 &&
                    DesktopInFront())
                {
                    // Setting Topmost and clearing it again lifts the menu over the desktop
                    // without leaving it permanently above other windows.
                    Topmost = true;
                    Activate();
                    Topmost = false;
                }
            };
            front.Start();
        }
        warningTimer.Tick += (_, _) =>
        {
            // No warning is evaluated while locked, so chime and overlay are cleared then.
            var warning = mode.Locked ? null :
                TimeWarning.Evaluate(lastSession, sinceSession.Elapsed);
            // chime.Next decides whether this warning should sound now; the chime's tone follows
            // the warning's Urgent flag.
            if (chime.Next(warning))
                OverlayWindow.Chime(warning.Urgent);
            // Overlays appear only while a game runs or this window is not active.
            var showOverlays = runner.Running.Count > 0 || !IsActive;
            if (warning is not null && showOverlays)
                this.warning.Show(warning.Text, warning.Urgent
                    ? OverlayWindow.Urgent : OverlayWindow.Warning);
            else this.warning.Dismiss();
            // The notice shows only when unlocked, overlays are allowed, and notice.Text still
            // returns a message for the time since start.
            if (!mode.Locked && showOverlays &&
                notice.Text(sinceStart.Elapsed) is { } message)
                noticeWindow.Show(message, OverlayWindow.Message);
            else noticeWindow.Dismiss();
        };
        warningTimer.Start();
        // In kiosk mode with games still recorded as running, the window starts passively behind
        // them. Otherwise the locked mode is applied straight away, since false means the session
        // does not unlock.
        if (options.Kiosk && runner.Running.Count > 0) ResumeBehindGames();
        else ApplyMode(false);
        if (options.Kiosk)
        {
            // BeginInvoke defers KeepShown until the state or visibility change has finished being
            // handled.
            StateChanged += (_, _) => Dispatcher.BeginInvoke(KeepShown);
            IsVisibleChanged += (_, _) => Dispatcher.BeginInvoke(KeepShown);
        }
        Loaded += async (_, _) =>
        {
            // CursorWake starts before the awaited WebView2 setup.
            if (options.Kiosk) CursorWake.Start(this);
            await StartAsync();
        };
    }

    /// <summary>Суулгасан ui/ эсвэл --ui-url (dev). Нэг л газарт шийднэ.</summary>
    Uri StartUri => options.UiUrl
        ?? new Uri($"https://{UiHost}/index.html?v={uiVersion}");

    /// <summary>
    /// Order matters: the page is navigated before the link exists, and each link event handler is
    /// attached before RunAsync starts, so no event arrives unhandled.
    /// </summary>
    async Task StartAsync()
    {
        // Only the local-folder mode needs index.html; with a dev URL the check is skipped.
        if (options.UiUrl is null && !File.Exists(Path.Combine(options.UiFolder, "index.html")))
        {
            ShowFallback("Клиент дэлгэц олдсонгүй: " + options.UiFolder);
            return;
        }
        try
        {
            // WebView2 user data goes under LocalApplicationData\CafeAgent\WebView2 rather than
            // next to the executable.
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CafeAgent", "WebView2");
            var env = await CoreWebView2Environment.CreateAsync(null, data,
                new CoreWebView2EnvironmentOptions
                {
                    AdditionalBrowserArguments =
                        // Цонх далдлагдсан үед ч рендерийг зогсоохгүй.
                        "--disable-features=CalculateNativeWinOcclusion" +
                        " --disable-backgrounding-occluded-windows" +
                        " --disable-renderer-backgrounding",
                });
            // Any exception listed below ends startup in the fallback text instead of crashing the
            // window.
            await View.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            ShowFallback("Microsoft Edge WebView2 Runtime суугаагүй байна. Ажилтанд хандана уу.");
            return;
        }
        catch (Exception exception) when (exception is COMException or
            UnauthorizedAccessException or InvalidOperationException or
            IOException or ArgumentException)
        {
            ShowFallback("Клиент дэлгэц (WebView2) асахгүй байна. Ажилтанд хандана уу.");
            // ShowFallback has already created the link, so this background retry loop has
            // something to send through.
            _ = ReportWebViewStartFailureAsync($"{exception.GetType().Name}: {exception.Message}");
            return;
        }
        var web = View.CoreWebView2;
        web.ProcessFailed += (_, e) => OnWebViewProcessFailed(e.ProcessFailedKind);
        // Developer tools, context menus and browser shortcut keys are available only outside
        // kiosk mode.
        web.Settings.AreDevToolsEnabled = !options.Kiosk;
        web.Settings.AreDefaultContextMenusEnabled = !options.Kiosk;
        web.Settings.AreBrowserAcceleratorKeysEnabled = !options.Kiosk;
        web.Settings.IsStatusBarEnabled = false;
        web.Settings.IsZoomControlEnabled = false;
        // With a dev URL no folder is mapped. Deny keeps other origins from reaching the mapped
        // files.
        if (options.UiUrl is null)
            web.SetVirtualHostNameToFolderMapping(UiHost, options.UiFolder,
                CoreWebView2HostResourceAccessKind.Deny);
        // Requests beginning with LockWallpaper.Origin are intercepted and answered from local
        // files by WallpaperResponse.
        web.AddWebResourceRequestedFilter(LockWallpaper.Origin + "*",
            CoreWebView2WebResourceContext.All);
        web.WebResourceRequested += (_, e) =>
            e.Response = WallpaperResponse(web.Environment, e.Request);
        web.NavigationStarting += (_, e) =>
        {
            // Unparseable URIs and any host other than StartUri's are cancelled, so the page
            // cannot navigate away.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target) ||
                target.Authority != StartUri.Authority)
                e.Cancel = true;
        };
        // Marking new-window requests handled without providing a window suppresses pop-ups.
        web.NewWindowRequested += (_, e) => e.Handled = true;
        // Routes page messages by type. Chat types go raw to the service, and open_url, window and
        // game commands are handled locally. Anything else, including "ready" and unparseable
        // JSON, falls through to a full state replay.
        web.WebMessageReceived += (_, e) =>
        {
            var json = e.WebMessageAsJson;
            var msg = AgentMessage.TryParse(json);
            if (msg is not null && ChatRelay.Upstream.Contains(msg.Type))
            {
                _ = link?.SendAsync(json);
                return;
            }
            else if (msg?.Type == "open_url")
            {
                var url = msg.Payload.TryGetProperty("url", out var u)
                    ? u.GetString() : null;
                // Links open in the default browser only while unlocked and only when quickLinks
                // accepts the URL; a failed shell start is ignored.
                if (!mode.Locked && quickLinks.Allows(url))
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(url!) { UseShellExecute = true });
                    }
                    catch (System.ComponentModel.Win32Exception) { }
                }
                return;
            }
            else if (msg?.Type == "window") return;
            // Тоглоомын салбартай мессеж зөвхөн Shell-ийн процессыг хөндөнө.
            else if (msg?.Type is "launch" or "switch" or "terminate")
            {
                HandleGame(msg);
                return;
            }
            else if (msg?.Type == "ready")
            {
                // UI өөрөө "би ажиллаж эхэллээ" гэнэ.
                uiAwaiting = null;
                // The "ready" message ends the wait started by TickUi and confirms the running
                // version to the service.
                ReportUi(uiVersion, false);
            }
            // The replay sends status, the session aged by the time since it arrived, the screen,
            // each cached state line, and the running games. A reloaded or newly mapped page
            // catches up this way.
            if (lastStatus is not null)
                web.PostWebMessageAsJson(lastStatus);
            web.PostWebMessageAsJson(ShellProtocol.SessionLine(
                lastSession.After(sinceSession.Elapsed)));
            web.PostWebMessageAsJson(ShellProtocol.ScreenLine(lastScreen));
            foreach (var line in lastState.Values)
                web.PostWebMessageAsJson(line);
            web.PostWebMessageAsJson(runner.Line());
        };
        web.Navigate(StartUri.ToString());
        // In kiosk mode the pipe accepts only a server trusted as App.ServiceExe; otherwise no
        // trust check is passed.
        link = new ShellLink(
            NullLogger<ShellLink>.Instance, "CafeAgent.Shell",
            options.Kiosk ? PipeServerTrust.For(App.ServiceExe) : null);
        // Link events are marshalled with Dispatcher.InvokeAsync because WebView2 and window
        // properties must be touched on the UI thread.
        link.ChatReceived += line =>
            Dispatcher.InvokeAsync(() => web.PostWebMessageAsJson(line));
        link.StateReceived += (type, line) => Dispatcher.InvokeAsync(() =>
        {
            // UI bundle offers are neither cached nor posted to the page.
            if (type == "ui_bundle")
            {
                OfferUi(line);
                return;
            }
            if (type == "games")
            {
                // The raw games line is stored in games and replaced by a UI line filtered through
                // GameExists and GameIcon. Icon lines go to the service over the link, not to the
                // page.
                games.Update(line);
                line = games.UiLine(GameExists, GameIcon);
                foreach (var icon in games.IconLines(GameExists, GameIcon, sentIcons))
                    _ = link?.SendAsync(icon);
            }
            if (type == "cafe_info")
                line = wallpaper.Apply(line, File.Exists,
                    p => File.GetLastWriteTimeUtc(p).Ticks);
            // The cache is written after rewriting, so the replay sends the same line the page
            // received.
            lastState[type] = line;
            if (type == "quick_links") quickLinks.Update(line);
            web.PostWebMessageAsJson(line);
        });
        link.StatusChanged += status => Dispatcher.InvokeAsync(() =>
        {
            lastStatus = ShellProtocol.StatusLine(status);
            web.PostWebMessageAsJson(lastStatus);
            // Агент дахин холбогдоход ажиллаж буй UI хувилбарыг дахин мэдэгдэнэ.
            if (status.Connected && !agentConnected)
                ReportUi(uiVersion, false);
            agentConnected = status.Connected;
        });
        link.SessionChanged += session => Dispatcher.InvokeAsync(() =>
        {
            lastSession = session;
            // The session clock restarts so later ages and warnings are measured from this
            // message.
            sinceSession.Restart();
            web.PostWebMessageAsJson(ShellProtocol.SessionLine(session));
            // During resume the first session ends the resume and applies its mode; otherwise the
            // mode is applied directly.
            if (resuming) EndResume(session.Unlocks);
            else ApplyMode(session.Unlocks);
        });
        link.ScreenChanged += screen => Dispatcher.InvokeAsync(() =>
        {
            lastScreen = screen;
            web.PostWebMessageAsJson(ShellProtocol.ScreenLine(screen));
            // A screen change re-evaluates the mode with the last session's unlock flag, since
            // both must allow unlocking.
            ApplyMode(lastSession.Unlocks);
        });
        link.NoticeReceived += received => Dispatcher.InvokeAsync(() =>
        {
            web.PostWebMessageAsJson(ShellProtocol.NoticeLine(received));
            // Every notice is posted to the page; only notices without an Action also get the
            // overlay and chime.
            if (received.Action is null)
            {
                notice.Show(received, sinceStart.Elapsed);
                OverlayWindow.Chime(false);
            }
        });
        link.CloseAppsRequested += () => Dispatcher.InvokeAsync(() =>
        {
            // Requests are ignored during an active session. Otherwise games end first and the
            // page is updated before other apps are closed.
            if (lastSession.Active) return;
            if (runner.Running.Count > 0)
            {
                runner.TerminateAll();
                web.PostWebMessageAsJson(runner.Line());
            }
            // UserApps.CloseAll runs on the thread pool with a five-second limit so the dispatcher
            // is not blocked.
            _ = Task.Run(() => UserApps.CloseAll(NullLogger.Instance,
                TimeSpan.FromSeconds(5)));
        });
        runningTimer.Tick += (_, _) => RefreshRunning(web);
        runningTimer.Start();
        exitTimer.Tick += (_, _) =>
        {
            if (runner.Running.Count > 0 && runner.AnyEnded())
                RefreshRunning(web);
        };
        exitTimer.Start();
        uiTimer.Tick += (_, _) => TickUi();
        uiTimer.Start();
        // Alive reports start before RunAsync. RunAsync keeps the link running until stop is
        // cancelled in OnClosing.
        StartAlive(link);
        _ = link.RunAsync(stop.Token);
    }

    void RefreshRunning(CoreWebView2 web)
    {
        // runner.Refresh returns false when there is nothing to post, so the page is only sent a
        // line on change.
        if (!runner.Refresh()) return;
        web.PostWebMessageAsJson(runner.Line());
    }

    /// <summary>Service-ийн бэлдсэн UI хувилбарыг шалгаад, тохирвол
    /// тохиромжтой үед солихоор хүлээлгэнэ.</summary>
    void OfferUi(string line)
    {
        if (options.UiUrl is not null) return; // dev-д заасан хаягаа л ачаална
        var msg = AgentMessage.TryParse(line);
        if (msg is null || !msg.Payload.TryGetProperty("folder", out var f)
            || f.GetString() is not { } folder) return;
        var root = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CafeAgent", "ui")) + Path.DirectorySeparatorChar;
        // GetFullPath resolves ".." segments before the prefix check, so a path that climbs out of
        // root is rejected.
        folder = Path.GetFullPath(folder);
        // Service нь root-оос гарах path-аар мессеж явуулах боломжтой — UI
        // өөрөө root-ын хүрээнээс гадуур юуг ч ачаалахгүй.
        if (!folder.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(Path.Combine(folder, ".ready")) ||
            !File.Exists(Path.Combine(folder, "index.html"))) return;
        var info = UiVersionFile.Read(folder);
        if (UiSelection.ShouldSwap(uiVersion, info,
                AgentVersion.Current, uiBanned))
        {
            // A newer offer replaces any still-pending one. Only one bundle is ever staged.
            uiPending = (folder, info);
            TickUi();   // бэлэн бүрэн хувилбар үргэлж тохиромжтой үед л оролдоно
        }
    }

    /// <summary>Тохиромжтой үед UI-г солино. Сонгосон UI "ready"
    /// хүлээнэ; хугацаандаа ирэхгүй бол тухайн хувилбарыг хориглож,
    /// суулгацын UI руу буцна.</summary>
    void TickUi()
    {
        // Nothing happens until WebView2 exists.
        var web = View.CoreWebView2;
        if (web is null) return;
        // Timeout path: the version is banned so ShouldSwap will refuse it again, the failure is
        // reported, and the bundled folder is remapped with its version re-read.
        if (uiAwaiting is { } watch && watch.sw.Elapsed > UiSelection.ReadyTimeout)
        {
            uiAwaiting = null;
            uiBanned.Add(watch.version);
            ReportUi(watch.version, true);
            _ = link?.SendDiagAsync("ui_bundle", "error",
                $"Дэлгэцийн шинэ хувилбар {watch.version} ачаалагдсангүй — суулгацын хувилбар руу буцлаа");
            MapUi(web, bundledUi, UiVersionFile.Read(bundledUi).Version);
            return;
        }
        // A swap starts only when one is pending, none is awaiting "ready", and SafeToSwap accepts
        // the lock, session, input idle time and uptime.
        if (uiPending is not var (folder, info)
            || uiAwaiting is not null
            || !UiSelection.SafeToSwap(mode.Locked, lastSession.Active,
                InputIdle.Elapsed(), sinceStart.Elapsed)) return;
        uiPending = null;
        // The wait clock starts before navigation. It is cleared by the page's "ready" message or,
        // after ReadyTimeout, by the timeout path above.
        uiAwaiting = (info.Version, Stopwatch.StartNew());
        MapUi(web, folder, info.Version);
    }

    /// <summary>Virtual host-ын mapping-ыг сольж, хуудсыг дахин ачаална.</summary>
    void MapUi(CoreWebView2 web, string folder, long version)
    {
        // The old mapping is cleared before the new folder is bound to the same host name.
        web.ClearVirtualHostNameToFolderMapping(UiHost);
        web.SetVirtualHostNameToFolderMapping(UiHost, folder,
            CoreWebView2HostResourceAccessKind.Deny);
        // uiVersion is set before navigating, so StartUri's ?v= query changes with each bundle.
        uiVersion = version;
        web.Navigate(StartUri.ToString());
    }

    void ReportUi(long version, bool failed)
    {
        if (link is null) return;
        // The version is sent as an invariant-culture string next to the failed flag.
        _ = link.SendAsync(JsonSerializer.Serialize(new
        {
            type = "ui_state",
            payload = new { version = version.ToString(System.Globalization.CultureInfo.InvariantCulture), failed },
        }));
    }

    void ActivateUnlessPlaying()
    {
        // Activation is skipped while games run so the menu does not jump over them.
        if (runner.Running.Count == 0) Activate();
    }

    /// <summary>Service-д Shell амьд, түгжээтэй эсэх, харагдаж буй эсэхээ
    /// тогтмол мэдэгдэнэ.</summary>
    void StartAlive(ShellLink target)
    {
        // The timer is local and not stored, so it keeps ticking for the window's life; one alive
        // report is also sent immediately.
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = ShellProtocol.AliveEvery,
        };
        timer.Tick += (_, _) => target.SendAliveAsync(mode.Locked, Shown);
        timer.Start();
        target.SendAliveAsync(mode.Locked, Shown);
    }

    /// <summary>Kiosk-д minimize болсон эсвэл нуугдсан Shell-ийг сэргээнэ.
    /// Түгжээгүй үед тоглоом ажиллаж байвал цэсийг сэргээхгүй.</summary>
    void KeepShown()
    {
        // No upkeep during resume, outside kiosk mode, or when already shown. When unlocked with a
        // game running, the menu is left minimised.
        if (resuming || !options.Kiosk || Shown) return;
        if (!mode.Locked && runner.Running.Count > 0) return;
        if (!IsVisible) Show();
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // The native window state is checked apart from WPF's; SwRestore (9) is SW_RESTORE.
        if (handle != nint.Zero && (!IsWindowVisible(handle) || IsIconic(handle)))
            ShowWindow(handle, SwRestore);
        // shownState is the last non-minimised state recorded by ApplyMode.
        WindowState = shownState;
        if (mode.Locked) { Topmost = true; Activate(); }
        // Reports are throttled to one per 60 seconds. For example, after a report at 100 000 ms,
        // a restore at 150 000 is not reported but one at 161 000 is.
        var now = Environment.TickCount64;
        if (now - lastRestoreReport > RestoreReportEvery)
        {
            lastRestoreReport = now;
            _ = link?.SendDiagAsync("shell_restored", "warn",
                mode.Locked ? "Түгжээтэй дэлгэц minimize/нуугдсаныг Shell сэргээв"
                    : "Цэс minimize болсныг Shell сэргээв (Show desktop г.м.)");
        }
    }

    long lastRestoreReport;
    const long RestoreReportEvery = 60_000;
    const int SwRestore = 9;
    /// <summary>
    /// Once a native handle exists, both WPF and native visibility must agree; before that only WPF
    /// properties are consulted.
    /// </summary>
    bool Shown => new System.Windows.Interop.WindowInteropHelper(this).Handle is var h && h != nint.Zero
        ? IsVisible && WindowState != System.Windows.WindowState.Minimized
            && IsWindowVisible(h) && !IsIconic(h)
        : IsVisible && WindowState != System.Windows.WindowState.Minimized;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hWnd, nint after, int x, int y,
        int cx, int cy, uint flags);
    /// <summary>
    /// Flags keep SetWindowPos from moving, resizing or activating, so only the Z order changes.
    /// </summary>
    const uint SwpNoSize = 0x0001;
    const uint SwpNoMove = 0x0002;
    const uint SwpNoActivate = 0x0010;

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder name, int capacity);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int command);

    /// <summary>Урд буй цонх ажлын ширээ (Progman/WorkerW) мөн эсэх.</summary>
    static bool DesktopInFront()
    {
        var handle = GetForegroundWindow();
        if (handle == nint.Zero) return false;
        // 32 characters are enough for the class names compared below.
        var name = new StringBuilder(32);
        GetClassName(handle, name, name.Capacity);
        return name.ToString() is "Progman" or "WorkerW";
    }

    /// <summary>
    /// Counts consecutive front ticks where LockFront.Bring failed; reset by any tick that reaches
    /// the reset in the front handler.
    /// </summary>
    int lockedBehind;
    long lastLockNotFrontReport;

    void ReportLockedBehind(string? minimized)
    {
        // The first report waits for the fifth consecutive failure, about five seconds at
        // one-second ticks, and then repeats at most once per 60 seconds.
        if (++lockedBehind < 5) return;
        var now = Environment.TickCount64;
        if (now - lastLockNotFrontReport < 60_000) return;
        lastLockNotFrontReport = now;
        // Урд гарсан процессыг тэмдэглэнэ.
        var who = LockFront.ForegroundProcess() ?? "shell";
        _ = link?.SendDiagAsync("lock_not_front", "warn",
            $"Түгжээтэй боловч {lockedBehind} сек урд гарч чадсангүй: урд {who}" +
            (minimized is null ? "" : ", хураасан " + minimized) +
            $", тоглоом {runner.Running.Count}");
    }

    /// <summary>
    /// Starts as Maximized and is updated by ApplyMode; KeepShown restores it.
    /// </summary>
    WindowState shownState = WindowState.Maximized;

    /// <summary>Тоглоом ажиллаж байхад Shell дахин асвал идэвхжихгүйгээр
    /// Z дарааллын хамгийн доор байрлана. Session ирэх эсвэл хугацаа
    /// дуусахад ердийн горимд шилжинэ.</summary>
    void ResumeBehindGames()
    {
        // The window is shown without activation and without topmost, so the running games keep
        // focus.
        resuming = true;
        ShowActivated = false;
        Topmost = false;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // Explorer байвал ажлын талбайг дүүргэсэн энгийн цонх,
        // байхгүй бол Maximized.
        if (Process.GetProcessesByName("explorer").Length > 0)
        {
            WindowState = WindowState.Normal;
            var work = SystemParameters.WorkArea;
            Left = work.Left; Top = work.Top;
            Width = work.Width; Height = work.Height;
        }
        else WindowState = WindowState.Maximized;
        // The native handle exists only from SourceInitialized on, so the move to the bottom waits
        // for it.
        SourceInitialized += (_, _) =>
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            SetWindowPos(handle, HwndBottom, 0, 0, 0, 0,
                SwpNoMove | SwpNoSize | SwpNoActivate);
        };
        resumeTimer.Tick += (_, _) => EndResume(false);
        resumeTimer.Start();
    }

    void EndResume(bool sessionUnlocks)
    {
        // The guard lets the session path and the timer both call this; only the first call does
        // anything.
        if (!resuming) return;
        resuming = false;
        resumeTimer.Stop();
        ShowActivated = true;
        ApplyMode(sessionUnlocks);
    }

    void ApplyMode(bool sessionUnlocks)
    {
        ApplyWindowMode(sessionUnlocks);
        // A minimised state is never recorded, so KeepShown cannot restore into it.
        if (WindowState != WindowState.Minimized)
            shownState = WindowState;
    }

    void ApplyWindowMode(bool sessionUnlocks)
    {
        // Session нээгдсэн ч дэлгэц түгжээтэй бол түгжээтэй хэвээр.
        var unlocked = sessionUnlocks && !lastScreen.Locked;
        // mode.Change returns false when the mode is unchanged, and nothing else is touched then.
        if (!mode.Change(!unlocked)) return;
        if (keyboard is not null) keyboard.Locked = mode.Locked;
        if (unlocked)
        {
            // Unlocking covers with the backdrop and brings hidden games back at background
            // priority, after the window changes below.
            backdrop?.Cover();
            Dispatcher.BeginInvoke(() => runner.RestoreHidden(),
                System.Windows.Threading.DispatcherPriority.Background);
        }
        else backdrop?.Hide();
        if (unlocked)
        {
            Topmost = false;
            // Kiosk with explorer gives a borderless window over the work area; kiosk without
            // explorer gives a maximised one. Non-kiosk gets a normal 1280x800 resizable window.
            if (options.Kiosk && Process.GetProcessesByName("explorer").Length > 0)
            {
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                WindowState = WindowState.Normal;
                var work = SystemParameters.WorkArea;
                Left = work.Left; Top = work.Top;
                Width = work.Width; Height = work.Height;
                ActivateUnlessPlaying();
            }
            else if (options.Kiosk)
            {
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                WindowState = WindowState.Maximized;
                ActivateUnlessPlaying();
            }
            else
            {
                WindowStyle = WindowStyle.SingleBorderWindow;
                ResizeMode = ResizeMode.CanResize;
                WindowState = WindowState.Normal;
                Width = 1280; Height = 800;
            }
        }
        else
        {
            if (options.Kiosk)
            {
                // Games are hidden and foreign windows minimised before the lock screen is made
                // topmost and brought forward.
                runner.HideAll();
                // Түгжээ урд гарахаас өмнө гадны цонхнуудыг хураана.
                LockFront.MinimizeForeign();
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                WindowState = WindowState.Maximized;
                Topmost = true;
                Activate();
                LockFront.Bring(this);
            }
            else
            {
                WindowStyle = WindowStyle.SingleBorderWindow;
                ResizeMode = ResizeMode.CanResize;
                Topmost = false;
                Width = 1280; Height = 800;
                WindowState = WindowState.Normal;
            }
        }
    }

    async void OnWebViewProcessFailed(CoreWebView2ProcessFailedKind kind)
    {
        // Other failure kinds are not handled.
        switch (kind)
        {
        case CoreWebView2ProcessFailedKind.RenderProcessExited:
            // Browser процесс хэвээр тул зөвхөн хуудсыг дахин ачаална.
            _ = link?.SendDiagAsync("webview_failed", "warn",
                "Клиент дэлгэцийн (WebView2 render) процесс унасан — дахин ачааллаа");
            try { View.CoreWebView2?.Reload(); }
            catch (Exception ex) when (ex is InvalidOperationException or COMException) { }
            break;
        // An unresponsive renderer is only reported; the page is not reloaded.
        case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
            _ = link?.SendDiagAsync("webview_failed", "warn",
                "Клиент дэлгэц (WebView2 render) хариу өгөхгүй байна");
            break;
        case CoreWebView2ProcessFailedKind.BrowserProcessExited:
            // Диагностикаа илгээсний дараа (хамгийн ихдээ 1 сек) гарна.
            if (link is not null)
                await Task.WhenAny(
                link.SendDiagAsync("webview_failed", "error",
                    "WebView2 browser процесс унасан — Shell дахин асна"),
                Task.Delay(TimeSpan.FromSeconds(1)));
            // The process exits with a dedicated code after the diagnostic finishes or one second
            // passes, whichever comes first.
            Environment.Exit(ShellExitCodes.WebViewBrowserFailed);
            break;
        }
    }

    /// <summary>Түгжээний дэвсгэр файлыг WebView2-д (Range дэмжлэгтэйгээр)
    /// өгнө.</summary>
    CoreWebView2WebResourceResponse WallpaperResponse(CoreWebView2Environment environment,
        CoreWebView2WebResourceRequest request)
    {
        // An unresolved path or an unopenable file gives a 404.
        var path = wallpaper.Resolve(request.Uri);
        FileStream? stream = null;
        try
        {
            // ReadWrite and Delete sharing leave the file replaceable while it is being served.
            if (path is not null) stream = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException) { }
        if (stream is null)
            return environment.CreateWebResourceResponse(null, 404, "Not Found", "");
        var length = stream.Length;
        var type = LockWallpaper.ContentType(path!);
        // Range хүсэлтэд зөвхөн хүссэн хэсгийг дамжуулна.
        var header = request.Headers.Contains("Range") ? request.Headers.GetHeader("Range") : null;
        // No usable Range header gives the whole file with 200. A negative start means the range
        // is unsatisfiable and gives 416.
        var slice = LockWallpaper.Range(header, length);
        if (slice is null)
            return environment.CreateWebResourceResponse(stream, 200, "OK",
                $"Content-Type: {type}\r\nContent-Length: {length}\r\nAccept-Ranges: bytes\r\nCache-Control: no-cache");
        var (from, to) = slice.Value;
        // The stream is disposed here because it is not handed to a response on this path.
        if (from < 0) { stream.Dispose(); return environment.CreateWebResourceResponse(null, 416, "Range Not Satisfiable", $"Content-Range: bytes */{length}"); }
        // For example, with length 1000 and a slice of (0, 499), the response is 206 with
        // Content-Length 500 and Content-Range bytes 0-499/1000.
        return environment.CreateWebResourceResponse(new SliceStream(stream, from, to - from + 1), 206, "Partial Content",
            $"Content-Type: {type}\r\nContent-Length: {to - from + 1}\r\nContent-Range: bytes {from}-{to}/{length}\r\nAccept-Ranges: bytes\r\nCache-Control: no-cache");
    }

    void HandleGame(AgentMessage message)
    {
        var web = View.CoreWebView2;
        // While locked, game commands are ignored and no running line is posted.
        if (mode.Locked) return;
        var payload = message.Payload;
        switch (message.Type)
        {
        case "launch":
            // Launch needs a known game id and an existing target; launch failures from the
            // process layer are reported to the page as launch_failed.
            if (payload.TryGetProperty("id", out var id) && id.TryGetInt64(out var gameId) &&
                games.Find(gameId) is { } picked && GameExists(picked.ExePath))
            {
                try { runner.Launch(picked); }
                catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
                    or InvalidOperationException)
                {
                    web.PostWebMessageAsJson($$$"""
                        {"type":"launch_failed","payload":{"id":{{{gameId}}}}}
                        """);
                }
            }
            break;
        case "switch":
            // Switch and terminate use the 32-bit launch id of a running entry, not the 64-bit
            // game id.
            if (payload.TryGetProperty("launch", out var launch) && launch.TryGetInt32(out var launchId))
                runner.Focus(launchId);
            break;
        case "terminate":
            if (payload.TryGetProperty("launch", out var running) && running.TryGetInt32(out var runningId))
                runner.Terminate(runningId);
            break;
        }
        // Every handled command is followed by the current running line, so the page sees the
        // result.
        web.PostWebMessageAsJson(runner.Line());
    }

    /// <summary>WebView2 асаагүй тухай Service-д хүрэх хүртэл (секунд тутам,
    /// 30 хүртэл удаа) мэдэгдэнэ.</summary>
    async Task ReportWebViewStartFailureAsync(string detail)
    {
        // The loop stops on the first successful send, after 30 attempts, or if link is null.
        // Attempts are one second apart.
        for (var tries = 0; tries < 30 && link is not null; tries++)
        {
            if (await link.SendDiagAsync("webview_failed", "error",
                "WebView2 эхэлж чадсангүй — " + detail)) return;
            await Task.Delay(TimeSpan.FromSeconds(1));
        }
    }

    void ShowFallback(string message)
    {
        // Service-тэй холбоо байхгүй бол холбогдоод амьд гэдгээ мэдэгдэнэ.
        if (link is null)
        {
            link = new ShellLink(
                NullLogger<ShellLink>.Instance, "CafeAgent.Shell",
                options.Kiosk ? PipeServerTrust.For(App.ServiceExe) : null);
            StartAlive(link);
            _ = link.RunAsync(stop.Token);
        }
        // The WebView is collapsed and the message is shown in its place.
        View.Visibility = System.Windows.Visibility.Collapsed;
        Fallback.Text = message;
        Fallback.Visibility = System.Windows.Visibility.Visible;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // In kiosk mode closing is cancelled and the link keeps running.
        if (options.Kiosk)
        {
            // Kiosk-д цонхыг хаахыг зөвшөөрөхгүй.
            e.Cancel = true;
            return;
        }
        // Cancelling stop ends the link's RunAsync before the window closes.
        stop.Cancel();
        base.OnClosing(e);
    }
}
