using System.Diagnostics;

namespace VelvaNor.Common;

/// <summary>
/// Launches and stops the session-time applications when a bay session checks
/// in or out, according to the bay's launch mode.
///
/// The Uneekor path <b>presses the Launcher</b> — left-clicks its GSPro tile —
/// and starts GSPro directly when the Launcher sits waiting for it without
/// starting it. If the click gets nowhere, the Launcher is restarted and the
/// click tried once more.
///
/// <para>
/// GSPro's connector log dialog is minimized by
/// <see cref="GsProConnectWindow.MinimizeWhenItAppears"/>.
/// </para>
/// </summary>
public static class SessionAppLauncher
{
    /// <summary>The per-bay launch mode that starts Uneekor VIEW and GSPro together.</summary>
    public const string ViewAndGsProMode = "UneekorViewAndGsPro";

    /// <summary>
    /// The per-bay launch mode that hands the bay over to Foresight's VTrack
    /// Toolkit. VelvaNor launches nothing else and stops by asking it to exit.
    /// </summary>
    public const string VTrackMode = "VTrack";

    /// <summary>
    /// Set when the Uneekor Launcher refused to start GSPro with its own
    /// 'Device Not Ready' error — the launch monitor is off or not connected.
    /// Nothing about VelvaNor is misconfigured: the monitor has to be switched
    /// on (or its cable/network checked).
    /// </summary>
    public static volatile bool LaunchMonitorNotReady;

    /// <summary>
    /// Process lookups use the process name without ".exe".
    /// </summary>
    private const string ViewProcessName = "VIEW";

    /// <summary>True when <paramref name="mode"/> means VTrack.</summary>
    public static bool IsVTrack(string mode) =>
        string.Equals(mode, VTrackMode, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when <paramref name="mode"/> means VIEW and GSPro.</summary>
    public static bool IsViewAndGsPro(string mode) =>
        string.Equals(mode, ViewAndGsProMode, StringComparison.OrdinalIgnoreCase);

    /// <summary>True for any mode that brings VIEW up through the Uneekor Launcher.</summary>
    public static bool UsesUneekorLauncher(string mode) =>
        string.Equals(mode, "Uneekor3rdParty", StringComparison.OrdinalIgnoreCase)
        || IsViewAndGsPro(mode);

    /// <summary>
    /// True while a start/stop/restart run holds <see cref="SessionGate"/>.
    /// Callers that would race such a run check this instead of taking the lock.
    /// </summary>
    public static bool IsBusy
    {
        get
        {
            // This only takes a snapshot, and the answer can be stale as soon as it returns.
            // Because Monitor is reentrant, a thread that already holds SessionGate always gets
            // false here.
            if (!Monitor.TryEnter(SessionGate))
            {
                return true;
            }
            Monitor.Exit(SessionGate);
            return false;
        }
    }

    public static void LaunchForSession(AppConfig config)
    {
        // Serialized through SessionGate so a start and a stop can never overlap.
        lock (SessionGate)
        {
            // Only ClickUneekorTile sets this to true. Stop flows never clear it, so after
            // check-out it still describes the last start or GSPro restart.
            LaunchMonitorNotReady = false; // re-learned by the start that follows
            LaunchForSessionCore(config);
        }
    }

    /// <summary>
    /// The per-bay <c>UneekorViewAndGsPro</c> launch, as its own entry point:
    /// starts Uneekor VIEW through the Launcher's Practice tile and GSPro in
    /// parallel, whatever the bay's launch mode.
    /// </summary>
    public static void LaunchAdvancedForSession(AppConfig config)
    {
        lock (SessionGate)
        {
            LaunchMonitorNotReady = false;
            LaunchAdvancedForSessionCore(config);
        }
    }

    public static void StopForSession(AppConfig config)
    {
        lock (SessionGate)
        {
            StopForSessionCore(config);
        }
    }

    /// <summary>
    /// The <c>UneekorViewAndGsPro</c> stop, as its own entry point: closes
    /// GSPro, its connector and Uneekor VIEW whatever the bay's launch mode.
    /// </summary>
    public static void StopAdvancedForSession(AppConfig config)
    {
        lock (SessionGate)
        {
            StopAdvancedForSessionCore(config);
        }
    }

    private static void LaunchForSessionCore(AppConfig config)
    {
        // The case labels match exactly. A mode that matches no label launches nothing, and no log
        // entry is written.
        switch (config.SessionLaunchMode)
        {
            case "Uneekor3rdParty":
                GsProConnectWindow.MinimizeWhenItAppears(ConnectorWatchBudget);
                ClickUneekorTile(config);  // opens GSPro via the Uneekor Launcher
                break;
            case "GsProOnly":
                GsProConnectWindow.MinimizeWhenItAppears(ConnectorWatchBudget);
                Launch(GsProExe(config), "", "GSPro");
                break;
            case ViewAndGsProMode:
                // Advanced Mode is complete at launch: Uneekor VIEW AND GSPro together.
                LaunchAdvancedForSessionCore(config);
                break;
            case VTrackMode:
                // VTrack brings the bay up by itself, so VelvaNor starts nothing else.
                LaunchViaVTrack(config);
                break;
        }
    }

    private static void LaunchAdvancedForSessionCore(AppConfig config)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            ActivityLog.Write("session.launch", "Advanced Mode: starting Uneekor VIEW (Practice tile) and " +
                "GSPro together", Severity.Info);
            // The watcher starts before anything is launched so it is already looking when the
            // connector's dialog opens.
            GsProConnectWindow.MinimizeWhenItAppears(ConnectorWatchBudget);

            // Both tasks catch their own errors and only log them. The results are judged by
            // checking processes afterwards. Passing `sw` into the VIEW task means its logged time
            // counts from the start of the whole Advanced launch.
            var viewTask = Task.Run(() => StartViewViaPracticeTile(config, sw));
            var gsProTask = Task.Run(() => Launch(GsProExe(config), "", "GSPro"));
            Task.WaitAll(viewTask, gsProTask);

            var viewRunning = IsViewRunning();
            var gsProRunning = IsSessionAppRunning();
            var summary = $"Advanced Mode after {sw.Elapsed.TotalSeconds:0.0}s — " +
                          $"VIEW running: {viewRunning}, GSPro running: {gsProRunning}";
            if (viewRunning && gsProRunning)
            {
                ActivityLog.Write("session.launch", summary, Severity.Info);
            }
            else
            {
                // The launcher process listing shows where to look for the missing one.
                ActivityLog.Write("session.launch", summary + ". Start the missing one manually.\n" +
                    UneekorLauncherClient.DescribeLauncherProcesses(), Severity.Error);
            }
        }
        catch (Exception ex)
        {
            // A throw that escapes either task arrives here through Task.WaitAll wrapped in an
            // AggregateException, so the message logged is the wrapper's.
            try { ActivityLog.Write("session.launch", "Advanced Mode launch FAILED: " + ex.Message, Severity.Error); }
            catch { /* logging must never hide a launch error */ }
        }
    }

    private static void StopForSessionCore(AppConfig config)
    {
        switch (config.SessionLaunchMode)
        {
            case "Uneekor3rdParty":
                StopUneekorSession(config);
                break;
            case "GsProOnly":
                KillGsPro();
                break;
            case ViewAndGsProMode:
                StopAdvancedForSessionCore(config);
                break;
            case VTrackMode:
                StopViaVTrack();
                break;
        }
    }

    // ─────────────────────────── VTrack (Foresight) ───────────────────────────

    /// <summary>
    /// Brings a VTrack bay up. VTrack owns the whole sequence, so VelvaNor
    /// commands it and launches nothing else.
    /// </summary>
    private static void LaunchViaVTrack(AppConfig config)
    {
        try
        {
            GsProConnectWindow.MinimizeWhenItAppears(ConnectorWatchBudget);
            var (ok, detail) = VTrackLauncher.Launch(config.VTrackToolkitMonitor);
            ActivityLog.Write("session.launch", ok
                ? "VTrack launch — " + detail
                : "VTrack launch FAILED — " + detail,
                ok ? Severity.Info : Severity.Error);
        }
        catch (Exception ex)
        {
            try { ActivityLog.Write("session.launch", "VTrack launch FAILED: " + ex.Message, Severity.Error); }
            catch { /* logging must never hide a launch error */ }
        }
    }

    /// <summary>
    /// Ends a VTrack session by asking VTrack to close the simulator; GSPro is
    /// terminated when it does not close cleanly.
    /// </summary>
    private static void StopViaVTrack()
    {
        try
        {
            var (ok, detail) = VTrackLauncher.Exit();
            // On failure GSPro and its connector are killed outright, and the "session ended" log
            // below is skipped.
            if (!ok)
            {
                ActivityLog.Write("session.stop",
                    "VTrack did not close the simulator cleanly (" + detail + ") — terminating GSPro",
                    Severity.Warn);
                KillGsPro();
                return;
            }

            // GSPconnect normally exits WITH GSPro on VTrack. If its log dialog
            // was left behind, close it politely too.
            if (!WaitForExit("GSPconnect", TimeSpan.FromSeconds(10)))
            {
                CloseGracefully("GSPconnect", TimeSpan.FromSeconds(8));
            }
            ActivityLog.Write("session.stop", "VTrack session ended — " + detail, Severity.Info);
        }
        catch (Exception ex) { try { ActivityLog.Write("session.stop", "VTrack session end FAILED: " + ex.Message, Severity.Error); } catch { } }
    }

    /// <summary>
    /// Closes the bay's simulator — GSPro — for the restart flows below.
    /// </summary>
    private static void StopSimulatorOnly(AppConfig config)
    {
        // In this mode a full stop would also close VIEW, so only GSPro is killed.
        if (IsViewAndGsPro(config.SessionLaunchMode))
        {
            KillGsPro(); // no launcher session to reset in this mode
        }
        else
        {
            // A mode not covered by StopForSessionCore stops nothing here.
            StopForSessionCore(config);
        }
    }

    /// <summary>Counterpart to <see cref="StopSimulatorOnly"/>.</summary>
    private static void LaunchSimulatorOnly(AppConfig config)
    {
        if (IsViewAndGsPro(config.SessionLaunchMode))
        {
            // Connector dialog first — the same ordering the Uneekor path uses.
            GsProConnectWindow.MinimizeWhenItAppears(ConnectorWatchBudget);
            Launch(GsProExe(config), "", "GSPro");
        }
        else
        {
            LaunchForSessionCore(config);
        }
    }

    /// <summary>
    /// The <c>UneekorViewAndGsPro</c> closedown: close GSPro first, give
    /// <c>GSPconnect</c> 10 seconds to exit of its own accord (closing it
    /// otherwise), then close Uneekor VIEW and its helper processes.
    /// </summary>
    private static void StopAdvancedForSessionCore(AppConfig config)
    {
        try
        {
            // Order matters here. GSPro closes first so GSPconnect gets its chance to exit with
            // it, and VIEW goes last. Worst case before forcing is 20s + 10s + 8s + 20s + 2 × 5s =
            // 68s.
            var log = new List<string> { CloseGracefully("GSPro", TimeSpan.FromSeconds(20)) };
            if (WaitForExit("GSPconnect", TimeSpan.FromSeconds(10)))
            {
                log.Add("GSPconnect: exited on its own after GSPro closed");
            }
            else
            {
                log.Add(CloseGracefully("GSPconnect", TimeSpan.FromSeconds(8)));
            }
            log.Add(CloseGracefully(ViewProcessName, TimeSpan.FromSeconds(20)));
            // Uneekor VIEW's helpers are closed by exact name only, so an
            // unrelated app's process is never caught.
            foreach (var helper in ViewHelperProcesses)
            {
                log.Add(CloseGracefully(helper, TimeSpan.FromSeconds(5)));
            }

            // Only the three main programs are counted, not VIEW's helpers. Any survivor raises
            // the closedown log to Error.
            var remaining = Process.GetProcessesByName("GSPro").Length
                            + Process.GetProcessesByName("GSPconnect").Length
                            + Process.GetProcessesByName(ViewProcessName).Length;
            ActivityLog.Write("session.stop",
                "Advanced Mode session ended — " + string.Join(" | ", log),
                remaining == 0 ? Severity.Info : Severity.Error);
        }
        catch (Exception ex)
        {
            try { ActivityLog.Write("session.stop", "Advanced Mode session end FAILED: " + ex.Message, Severity.Error); }
            catch { /* logging must never hide the close */ }
        }
    }

    private static void StopUneekorSession(AppConfig config)
    {
        try
        {
            var (ok, detail) = UneekorLauncherClient
                .StopSessionAsync(config.UneekorCdpPort).GetAwaiter().GetResult();
            // The close is confirmed by PROCESS, with a grace period, before
            // anything is escalated.
            var grace = UneekorCloseGrace;
            // This runs even when StopSessionAsync reported failure. `ok` still reflects only the
            // Launcher call, so a GSPro that was forced closed leaves `ok` unchanged.
            if (!WaitForExit("GSPro", grace))
            {
                var gsProClose = CloseGracefully("GSPro", TimeSpan.FromSeconds(20));
                // The connector is closed only when it is still running — it
                // usually exits on its own with GSPro.
                var connector = Process.GetProcessesByName("GSPconnect").Length == 0
                    ? ""
                    : " | " + CloseGracefully("GSPconnect", TimeSpan.FromSeconds(8));
                // Worst case before this line is UneekorCloseGrace 15s + GSPro 20s + connector 8s
                // = 43s.
                detail += $" | GSPro still running {grace.TotalSeconds:0}s after Exit — {gsProClose}{connector}";
            }
            ActivityLog.Write("session.stop",
                ok ? "Uneekor session ended — " + detail : "Uneekor session end FAILED — " + detail,
                ok ? Severity.Info : Severity.Error);
        }
        catch (Exception ex) { try { ActivityLog.Write("session.stop", "Uneekor session end FAILED: " + ex.Message, Severity.Error); } catch { } }
    }

    // Budgets for the restart flows below.
    private static readonly TimeSpan GoneBudget = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan BackBudget = TimeSpan.FromSeconds(45);

    /// <summary>Uneekor VIEW's helper processes, closed alongside it.</summary>
    private static readonly string[] ViewHelperProcesses = new[] { "SwingMx", "SubVIEW" };

    /// <summary>
    /// Closes GSPro and launches it again — through the Uneekor Launcher when
    /// the bay uses it. GSPro is terminated when it does not close on its own.
    /// </summary>
    public static (bool Success, string Detail) RestartSessionApp(AppConfig config)
    {
        lock (SessionGate)
        {
            var steps = new List<string>();

            StopSimulatorOnly(config);
            // For Uneekor3rdParty and VTrack, StopSimulatorOnly already waits and escalates by
            // itself. This wait is the backstop: 25s, then a kill, then 10s more. If GSPro is
            // still alive after that, nothing is relaunched.
            if (!WaitForExit("GSPro", GoneBudget))
            {
                KillGsPro();
                if (!WaitForExit("GSPro", TimeSpan.FromSeconds(10)))
                {
                    return (false, "GSPro would not close, so it was not restarted.");
                }
                steps.Add("GSPro did not close on its own; terminated");
            }
            steps.Add("GSPro stopped");

            // LaunchSimulatorOnly does not report success, so whether GSPro came back is judged
            // only by its process appearing within BackBudget.
            LaunchMonitorNotReady = false; // re-learned by the start that follows
            LaunchSimulatorOnly(config);
            var back = WaitForSessionApp(BackBudget);
            steps.Add(back ? "GSPro came back" : $"GSPro did not come back within {BackBudget.TotalSeconds:0}s");
            return (back, string.Join("; ", steps));
        }
    }

    /// <summary>
    /// Closes Uneekor VIEW and starts it again. VIEW comes back through the
    /// launcher's Practice tile — the same start the session uses — so this is
    /// valid only on bays whose launch mode already brings VIEW up through the
    /// Uneekor Launcher.
    /// </summary>
    public static (bool Success, string Detail) RestartView(AppConfig config)
    {
        lock (SessionGate)
        {
            // The mode check comes before anything is closed, so a refused restart leaves VIEW
            // untouched.
            if (!UsesUneekorLauncher(config.SessionLaunchMode))
            {
                return (false, "Uneekor VIEW cannot be restarted on a bay whose launch mode is "
                               + config.SessionLaunchMode + ".");
            }

            var steps = new List<string>
            {
                CloseGracefully(ViewProcessName, TimeSpan.FromSeconds(20)),
            };
            foreach (var helper in ViewHelperProcesses)
            {
                steps.Add(CloseGracefully(helper, TimeSpan.FromSeconds(5)));
            }
            // Only VIEW itself is checked. Helpers that are still alive do not block the restart.
            if (!WaitForExit(ViewProcessName, GoneBudget))
            {
                // VIEW still running — a second start would only be skipped.
                return (false, "Uneekor VIEW would not close, so it was not restarted. | "
                               + string.Join(" | ", steps));
            }

            // A fresh stopwatch makes the logged launch time count from the restart, not from the
            // session start.
            StartViewViaPracticeTile(config, Stopwatch.StartNew());
            var back = WaitForView(BackBudget);
            steps.Add(back ? "VIEW came back" : $"VIEW did not come back within {BackBudget.TotalSeconds:0}s");
            return (back, string.Join(" | ", steps));
        }
    }

    /// <summary>
    /// Closes and reopens everything the bay's mode keeps running — VIEW first
    /// where the mode has one, then GSPro.
    /// </summary>
    public static (bool Success, string Detail) RestartEverything(AppConfig config)
    {
        lock (SessionGate)
        {
            var steps = new List<string>();
            var ok = true;

            // On Uneekor3rdParty, VIEW is restarted only when it is already up, so this never
            // brings VIEW to a bay that was not running it. The GSPro restart below is attempted
            // even when the VIEW restart fails.
            if (IsViewAndGsPro(config.SessionLaunchMode)
                || (string.Equals(config.SessionLaunchMode, "Uneekor3rdParty",
                        StringComparison.OrdinalIgnoreCase)
                    && IsViewRunning()))
            {
                // RestartView and RestartSessionApp lock SessionGate again on this same thread.
                // Monitor locks are reentrant, so these nested calls go through instead of
                // deadlocking, and no other flow can run between the VIEW restart and the GSPro
                // restart.
                var (viewOk, viewDetail) = RestartView(config);
                ok = viewOk;
                steps.Add("VIEW: " + viewDetail);
            }

            var (appOk, appDetail) = RestartSessionApp(config);
            ok = ok && appOk;
            steps.Add("GSPro: " + appDetail);
            return (ok, string.Join(" | ", steps));
        }
    }

    /// <summary>
    /// Restarts the GSPro connector (<c>GSPconnect.exe</c>): kills every
    /// connector process, then reopens the configured copy.
    /// </summary>
    public static (bool Success, string Detail) RestartConnector(AppConfig config)
    {
        lock (SessionGate)
        {
            var path = config.GsProConnectExePath;
            // Both path checks come before any connector is killed, so a bad path never takes down
            // a connector that is already running.
            if (string.IsNullOrWhiteSpace(path))
            {
                return (false, "GSPro connector path is not configured.");
            }
            if (!File.Exists(path))
            {
                return (false, "GSPro connector not found at \"" + path + "\".");
            }

            var steps = new List<string>();
            try
            {
                var connectors = Process.GetProcessesByName("GSPconnect");
                foreach (var process in connectors)
                {
                    // Each Process handle is disposed at the end of its loop pass, whether the
                    // kill succeeded or not.
                    using var _ = process;
                    try
                    {
                        process.Kill(entireProcessTree: true);
                        process.WaitForExit(5000);
                    }
                    catch (Exception ex)
                    {
                        steps.Add("kill failed: " + ex.Message);
                    }
                }
                steps.Add($"stopped {connectors.Length} connector process(es)");

                // Minimize the connector's dialog when it appears.
                GsProConnectWindow.MinimizeWhenItAppears(ConnectorWatchBudget);
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    WorkingDirectory = Path.GetDirectoryName(path) ?? "",
                    UseShellExecute = true,
                })?.Dispose();

                // Confirm the connector is still running a few seconds later.
                var settleUntil = DateTime.UtcNow + TimeSpan.FromSeconds(5);
                var running = false;
                while (DateTime.UtcNow < settleUntil)
                {
                    Thread.Sleep(500);
                    running = Process.GetProcessesByName("GSPconnect").Length > 0;
                    // The loop exits early only when the connector is seen running at least 2s
                    // into the 5s window, and each poll overwrites the previous result. A
                    // connector that starts and dies within those first 2s therefore counts as not
                    // running. One that never appears uses the full 5s.
                    if (running && DateTime.UtcNow > settleUntil - TimeSpan.FromSeconds(3))
                    {
                        break;
                    }
                }
                steps.Add(running ? "connector running" : "connector did not stay running");
                return (running, string.Join("; ", steps));
            }
            catch (Exception ex)
            {
                steps.Add("ERROR: " + ex.Message);
                return (false, string.Join("; ", steps));
            }
        }
    }

    /// <summary>
    /// Terminates unconditionally, with no close request first, and covers the connector as well as
    /// GSPro. Per-process failures are treated as the process already being gone and are not
    /// counted.
    /// </summary>
    private static void KillGsPro()
    {
        try
        {
            var killed = 0;
            foreach (var name in new[] { "GSPconnect", "GSPro" })
            {
                foreach (var process in Process.GetProcessesByName(name))
                {
                    using var _ = process;
                    try { process.Kill(entireProcessTree: true); killed++; }
                    catch { /* already gone */ }
                }
            }
            ActivityLog.Write("session.stop", killed > 0 ? $"GSPro terminated ({killed} process(es))" : "GSPro was not running", Severity.Info);
        }
        catch (Exception ex) { try { ActivityLog.Write("session.stop", "GSPro terminate FAILED: " + ex.Message, Severity.Error); } catch { } }
    }

    public static bool IsSessionAppRunning() =>
        Process.GetProcessesByName("GSPro").Length > 0;

    /// <summary>Whether Uneekor VIEW is running.</summary>
    public static bool IsViewRunning() =>
        Process.GetProcessesByName(ViewProcessName).Length > 0;

    /// <summary>Waits up to <paramref name="timeout"/> for VIEW's process.</summary>
    public static bool WaitForView(TimeSpan timeout)
    {
        // Same polling as WaitForExit: every 500ms, with a final check after the deadline.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (IsViewRunning())
            {
                return true;
            }
            Thread.Sleep(500);
        }
        return IsViewRunning();
    }

    /// <summary>
    /// Starts Uneekor VIEW through the Launcher's Practice tile, while GSPro is
    /// launched separately.
    /// </summary>
    private static void StartViewViaPracticeTile(AppConfig config, Stopwatch sw)
    {
        try
        {
            // Failures on this path are only logged and never thrown. Callers find out by checking
            // whether VIEW's process exists.
            if (IsViewRunning())
            {
                // Re-clicking the Practice tile with VIEW up is skipped.
                ActivityLog.Write("session.launch", "Uneekor VIEW already running — Practice tile click skipped", Severity.Info);
                return;
            }

            var cdpPort = config.UneekorCdpPort;

            // The tile grid can take a few seconds after the listener comes up.
            var (ready, readyDetail) = UneekorLauncherClient
                .WaitForPracticeTileAsync(cdpPort, TileReadyBudget).GetAwaiter().GetResult();

            // A launcher still parked on another screen from a previous
            // session cannot present the tile grid.
            if (!ready)
            {
                var whereTo = UneekorLauncherClient.GetLocationAsync(cdpPort).GetAwaiter().GetResult()
                              ?? "unknown";
                // A null location is treated as "unknown" and gets no reset, because it cannot
                // show the Launcher is parked. A location under /home counts as the tile grid.
                if (whereTo != "unknown" && !whereTo.StartsWith("/home", StringComparison.OrdinalIgnoreCase))
                {
                    ActivityLog.Write("session.launch", "Launcher parked on " + whereTo +
                             " from a previous session — returning it to the tile grid",
                             Severity.Warn);
                    var (returned, returnDetail) = UneekorLauncherClient
                        .StopSessionAsync(cdpPort).GetAwaiter().GetResult();
                    ActivityLog.Write("session.launch", "Return to tile grid: " + returnDetail,
                             returned ? Severity.Info : Severity.Warn);
                    (ready, readyDetail) = UneekorLauncherClient
                        .WaitForPracticeTileAsync(cdpPort, TileReadyBudget).GetAwaiter().GetResult();
                }
            }
            if (!ready)
            {
                ActivityLog.Write("session.launch", "Practice tile never appeared — " + readyDetail, Severity.Error);
                return;
            }

            var (clicked, clickDetail) = UneekorLauncherClient
                .StartPracticeTileAsync(cdpPort).GetAwaiter().GetResult();
            if (!clicked)
            {
                ActivityLog.Write("session.launch", "Practice tile click did not land — " + clickDetail, Severity.Error);
                return;
            }

            if (WaitForView(ProcessBudget))
            {
                ActivityLog.Write("session.launch", $"Uneekor VIEW launched in {sw.Elapsed.TotalSeconds:0.0}s ({clickDetail})",
                    Severity.Info);
            }
            else
            {
                ActivityLog.Write("session.launch", $"Practice tile clicked ({clickDetail}) but VIEW did not start " +
                    $"within {ProcessBudget.TotalSeconds:0}s", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            try { ActivityLog.Write("session.launch", "Practice tile click FAILED: " + ex.Message, Severity.Error); }
            catch { /* logging must never hide a launch error */ }
        }
    }

    /// <summary>
    /// Polls until no process of <paramref name="processName"/> remains, up to
    /// <paramref name="timeout"/>. Returns true when the process is gone.
    /// </summary>
    private static bool WaitForExit(string processName, TimeSpan timeout)
    {
        // One last check after the deadline counts a process that exited during the final 500ms
        // sleep. A zero or negative timeout reduces to that single check.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (Process.GetProcessesByName(processName).Length == 0)
            {
                return true;
            }
            Thread.Sleep(500);
        }
        return Process.GetProcessesByName(processName).Length == 0;
    }

    /// <summary>
    /// Asks every instance of <paramref name="processName"/> to close with
    /// WM_CLOSE (<c>CloseMainWindow</c>). A process with no main window is
    /// terminated, and any instance still running after <paramref name="wait"/>
    /// is terminated too.
    /// </summary>
    private static string CloseGracefully(string processName, TimeSpan wait)
    {
        var running = Process.GetProcessesByName(processName);
        if (running.Length == 0)
        {
            return processName + ": not running";
        }

        var results = new List<string>();
        foreach (var process in running)
        {
            using var _ = process;
            try
            {
                // CloseMainWindow returns false when the close message could not be posted.
                // Processes in that case, and processes without a window, are terminated at once
                // rather than waited on.
                if (process.MainWindowHandle != IntPtr.Zero && process.CloseMainWindow())
                {
                    results.Add($"pid {process.Id} asked to close");
                }
                else
                {
                    process.Kill(entireProcessTree: true);
                    results.Add($"pid {process.Id} had no window — terminated");
                }
            }
            catch (Exception ex)
            {
                results.Add($"pid {process.Id}: {ex.Message}");
            }
        }

        if (WaitForExit(processName, wait))
        {
            return processName + ": exited (" + string.Join("; ", results) + ")";
        }

        // Only instances still alive after the shared wait are killed here. Per-process failures
        // go into the returned text, and the method reports through its string.
        foreach (var process in Process.GetProcessesByName(processName))
        {
            using var _ = process;
            try { process.Kill(entireProcessTree: true); results.Add($"pid {process.Id} did not exit in {wait.TotalSeconds:0}s — terminated"); }
            catch (Exception ex) { results.Add($"pid {process.Id} terminate failed: {ex.Message}"); }
        }
        return processName + ": forced (" + string.Join("; ", results) + ")";
    }

    /// <summary>Waits up to <paramref name="timeout"/> for GSPro to exit.</summary>
    public static bool WaitForSessionAppGone(TimeSpan timeout) =>
        WaitForExit("GSPro", timeout);

    /// <summary>Waits up to <paramref name="timeout"/> for GSPro's process.</summary>
    public static bool WaitForSessionApp(TimeSpan timeout)
    {
        // Same polling as WaitForExit: every 500ms, with a final check after the deadline.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (IsSessionAppRunning())
            {
                return true;
            }
            Thread.Sleep(500);
        }
        return IsSessionAppRunning();
    }

    /// <summary>
    /// Starts GSPro by clicking the Uneekor Launcher's GSPro tile. When the
    /// first attempt fails, the Launcher is restarted and the click tried once
    /// more — unless the Launcher reports 'Device Not Ready'.
    /// </summary>
    private static void ClickUneekorTile(AppConfig config)
    {
        try
        {
            if (IsSessionAppRunning())
            {
                ActivityLog.Write("session.launch", "GSPro already running — Uneekor tile click skipped", Severity.Info);
                return;
            }

            // One stopwatch covers both attempts and the Launcher restart, so every logged time is
            // the total since the first click.
            var sw = Stopwatch.StartNew();
            if (TryClickAndWait(config, 1, sw, out var firstFailure))
            {
                return;
            }
            ActivityLog.Write("session.launch", "Attempt 1: " + firstFailure, Severity.Warn);

            // Restarting the Launcher cannot switch the launch monitor on, so this case ends the
            // attempt without the second try. The flag stays set until the next LaunchForSession,
            // LaunchAdvancedForSession or GSPro restart clears it. Stops never reset it.
            if (firstFailure.Contains("Device Not Ready", StringComparison.OrdinalIgnoreCase))
            {
                LaunchMonitorNotReady = true;
                ActivityLog.Write("session.launch", "GSPro NOT launched: the Uneekor Launcher reports 'Device Not Ready' — " +
                    "the launch monitor is off or not connected. Turn it on (or check its cable/network); " +
                    "the Launcher was left running.", Severity.Error);
                return;
            }

            // GSPro can appear after attempt 1 has given up. Checking again here keeps the
            // Launcher from being restarted underneath a GSPro that is already running.
            if (IsSessionAppRunning())
            {
                ActivityLog.Write("session.launch", $"GSPro came up late ({sw.Elapsed.TotalSeconds:0.0}s) — nothing further to do",
                    Severity.Info);
                return;
            }

            ActivityLog.Write("session.launch", "GSPro did not start — restarting the Uneekor Launcher and trying once more",
                Severity.Warn);
            // The script is looked up next to VelvaNor's own executable.
            var launchScript = Path.Combine(AppContext.BaseDirectory, "Tools", "launch_uneekor.cmd");
            var (recycled, recycleDetail) = UneekorLauncherClient
                .RecycleLauncherAsync(config.UneekorCdpPort, launchScript).GetAwaiter().GetResult();
            ActivityLog.Write("session.launch", "Launcher restart: " + recycleDetail,
                recycled ? Severity.Info : Severity.Error);
            // When the Launcher could not be restarted, there is no second click, and the run
            // falls through to the final failure log.
            if (recycled)
            {
                if (TryClickAndWait(config, 2, sw, out var secondFailure))
                {
                    return;
                }
                ActivityLog.Write("session.launch", "Attempt 2: " + secondFailure, Severity.Warn);
            }

            ActivityLog.Write("session.launch", $"GSPro FAILED to launch ({sw.Elapsed.TotalSeconds:0.0}s). Start it manually.\n" +
                UneekorLauncherClient.DescribeLauncherProcesses(), Severity.Error);
        }
        catch (Exception ex)
        {
            try { ActivityLog.Write("session.launch", "Uneekor tile click FAILED: " + ex.Message, Severity.Error); }
            catch { /* logging must never hide a launch error */ }
        }
    }

    /// <summary>
    /// One attempt at the GSPro tile: waits for the tile, clicks it, waits for
    /// the Launcher to navigate and for GSPro to start. Returns false with the
    /// reason in <paramref name="why"/>.
    /// </summary>
    private static bool TryClickAndWait(AppConfig config, int attempt, Stopwatch sw, out string why)
    {
        var cdpPort = config.UneekorCdpPort;

        var (ready, readyDetail) = UneekorLauncherClient
            .WaitForTileAsync(cdpPort, TileReadyBudget).GetAwaiter().GetResult();
        if (!ready)
        {
            var whereTo = UneekorLauncherClient.GetLocationAsync(cdpPort).GetAwaiter().GetResult()
                          ?? "unknown";
            // Same rule as the Practice tile path: an unknown location or a /home location is not
            // reset. A reset costs another full TileReadyBudget, so the wait can reach 40s.
            if (whereTo != "unknown" && !whereTo.StartsWith("/home", StringComparison.OrdinalIgnoreCase))
            {
                ActivityLog.Write("session.launch", "Launcher parked on " + whereTo +
                         " from a previous session — returning it to the tile grid",
                         Severity.Warn);
                var (returned, returnDetail) = UneekorLauncherClient
                    .StopSessionAsync(cdpPort).GetAwaiter().GetResult();
                ActivityLog.Write("session.launch", "Return to tile grid: " + returnDetail,
                         returned ? Severity.Info : Severity.Warn);
                (ready, readyDetail) = UneekorLauncherClient
                    .WaitForTileAsync(cdpPort, TileReadyBudget).GetAwaiter().GetResult();
            }
        }
        if (!ready)
        {
            why = "GSPro tile never appeared — " + readyDetail;
            return false;
        }

        var pageUrl = UneekorLauncherClient.GetPageWebSocketUrlAsync(cdpPort).GetAwaiter().GetResult();
        // Diagnostics start before the click so they capture whatever the click triggers. The
        // using disposes them on every return path below.
        using var diagnostics = LauncherDiagnostics.Start(cdpPort, pageUrl);

        var (clicked, clickDetail) = UneekorLauncherClient
            .StartGsProTileAsync(cdpPort).GetAwaiter().GetResult();
        if (!clicked)
        {
            why = "tile click did not land — " + clickDetail;
            return false;
        }

        if (!WaitForNavigation(cdpPort, NavigateBudget, out var page))
        {
            ActivityLog.Write("session.launch", $"Clicked but Launcher still on {page} after {NavigateBudget.TotalSeconds:0}s — " +
                $"giving GSPro {InertLauncherGrace.TotalSeconds:0}s before restarting the Launcher", Severity.Warn);
            if (WaitForSessionApp(InertLauncherGrace))
            {
                ActivityLog.Write("session.launch", $"GSPro launched in {sw.Elapsed.TotalSeconds:0.0}s (attempt {attempt}, {clickDetail}, " +
                    $"page never left {page})", Severity.Info);
                why = "";
                return true;
            }
            // Worked figure: NavigateBudget 15s + InertLauncherGrace 10s = 25s, which matches the
            // two waits just made.
            why = $"clicked ({clickDetail}) but the Launcher never left {page} and GSPro did not start " +
                  $"within {(NavigateBudget + InertLauncherGrace).TotalSeconds:0}s — Launcher appears inert\n" +
                  diagnostics.Report();
            return false;
        }

        if (WaitForSessionApp(ThirdPartyGrace))
        {
            ActivityLog.Write("session.launch", $"GSPro launched in {sw.Elapsed.TotalSeconds:0.0}s (attempt {attempt}, {clickDetail}, page {page})",
                Severity.Info);
            why = "";
            return true;
        }

        // The Launcher can sit waiting for GSPro without starting it.
        if (UneekorLauncherClient.IsWaitingForThirdPartyAsync(cdpPort).GetAwaiter().GetResult())
        {
            ActivityLog.Write("session.launch", "Launcher is waiting for GSPro ('Third-party Searching') and did not start it — " +
                "starting GSPro directly", Severity.Info);
            GsProConnectWindow.MinimizeWhenItAppears(ConnectorWatchBudget);
            Launch(GsProExe(config), "", "GSPro");
        }

        // ThirdPartyGrace plus this remainder adds up to ProcessBudget, which keeps the reported
        // limit accurate. For example, 15s + (45s − 15s) = 45s of waiting after navigation,
        // whether or not GSPro was started directly in between.
        if (WaitForSessionApp(ProcessBudget - ThirdPartyGrace))
        {
            ActivityLog.Write("session.launch", $"GSPro launched in {sw.Elapsed.TotalSeconds:0.0}s (attempt {attempt}, {clickDetail}, page {page})",
                Severity.Info);
            why = "";
            return true;
        }

        why = $"clicked ({clickDetail}) but GSPro did not start within {ProcessBudget.TotalSeconds:0}s\n" +
              diagnostics.Report();
        return false;
    }

    /// <summary>
    /// Polls the Launcher's location until it leaves the tile grid, up to
    /// <paramref name="timeout"/>. <paramref name="whereTo"/> holds the last
    /// location seen.
    /// </summary>
    private static bool WaitForNavigation(int cdpPort, TimeSpan timeout, out string whereTo)
    {
        var deadline = DateTime.UtcNow + timeout;
        // Empty or null locations are skipped and leave `whereTo` unchanged, so "unknown" survives
        // only when no location was ever read. Unlike WaitForExit, there is no final check after
        // the deadline.
        whereTo = "unknown";
        while (DateTime.UtcNow < deadline)
        {
            var location = UneekorLauncherClient.GetLocationAsync(cdpPort).GetAwaiter().GetResult();
            if (!string.IsNullOrEmpty(location))
            {
                whereTo = location;
                if (!location.StartsWith("/home", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            Thread.Sleep(500);
        }
        return false;
    }

    /// <summary>The GSPro program to start, as resolved from the Admin path.</summary>
    internal static string GsProExe(AppConfig config)
    {
        var exe = GsProInstall.ResolveExe(config.GsProExePath, null);
        // The configured path is trimmed, and null is treated as empty before comparing. The note
        // is written on every launch where the resolved program differs.
        if (!string.Equals(exe, (config.GsProExePath ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
        {
            ActivityLog.Write("session.launch", "GSPro program: starting " + exe +
                " (the version GSPro's launcher selected) instead of the Admin path " + config.GsProExePath,
                Severity.Info);
        }
        return exe;
    }

    private static void Launch(string exePath, string args, string label)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(exePath))
            {
                ActivityLog.Write("session.launch", label +
                    " launch skipped — no path configured (Admin → General → Session App Launch)", Severity.Error);
                return;
            }
            if (!File.Exists(exePath))
            {
                ActivityLog.Write("session.launch", label + " launch FAILED — file not found: " + exePath, Severity.Error);
                return;
            }
            // Any process with the program's file name counts as running, wherever it was started
            // from. A second copy is never started.
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath)).Length > 0)
            {
                ActivityLog.Write("session.launch", label + " already running — not relaunched", Severity.Info);
                return;
            }

            // The working directory is the program's own folder, so relative paths inside GSPro
            // resolve next to its exe.
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = args ?? "",
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? "",
                UseShellExecute = true,
            })?.Dispose();
            ActivityLog.Write("session.launch", label + " launched: " + exePath, Severity.Info);
        }
        catch (Exception ex)
        {
            try { ActivityLog.Write("session.launch", label + " launch FAILED: " + ex.Message, Severity.Error); }
            catch { /* logging must never hide a launch error */ }
        }
    }

    /// <summary>
    /// Serializes the start / stop / restart flows so a close-and-relaunch can
    /// never interleave with another launch.
    /// </summary>
    private static readonly object SessionGate = new();

    /// <summary>How long the connector dialog is watched for after a launch.</summary>
    private static readonly TimeSpan ConnectorWatchBudget = TimeSpan.FromSeconds(120);

    /// <summary>How long to wait for the Launcher's tile grid to show the tile.</summary>
    private static readonly TimeSpan TileReadyBudget = TimeSpan.FromSeconds(20);

    /// <summary>How long the Launcher has to leave the tile grid after a click.</summary>
    private static readonly TimeSpan NavigateBudget = TimeSpan.FromSeconds(15);

    /// <summary>How long to wait for a launched process to appear.</summary>
    private static readonly TimeSpan ProcessBudget = TimeSpan.FromSeconds(45);

    /// <summary>How long the Launcher gets to start GSPro itself before it is started directly.</summary>
    private static readonly TimeSpan ThirdPartyGrace = TimeSpan.FromSeconds(15);

    /// <summary>
    /// How long to wait for GSPro to exit once
    /// <see cref="UneekorLauncherClient.StopSessionAsync"/> has returned,
    /// before it is closed by force.
    /// </summary>
    private static readonly TimeSpan UneekorCloseGrace = TimeSpan.FromSeconds(15);

    /// <summary>
    /// How long GSPro still gets to appear when the Launcher acknowledged the
    /// tile click but never navigated, before the attempt counts as failed and
    /// the Launcher is restarted.
    /// </summary>
    private static readonly TimeSpan InertLauncherGrace = TimeSpan.FromSeconds(10);
}
