using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace VelvaNor.Common;

/// <summary>
/// Launches the third-party simulator app (GSPro) when a live pass is applied, and
/// closes it when the pass is removed/expires.
///
/// Deliberately NOT in the service: the service runs as LocalSystem (Session 0, no
/// desktop), so a process launched from there would appear invisibly on the wrong
/// desktop. Starting from the UI process launches into the user's interactive session,
/// where the simulator can see and render.
/// </summary>
public static class SessionAppLauncher
{
    /// <summary>
    /// Advanced Mode: this bay runs both Uneekor VIEW (started through the Launcher's
    /// Practice tile) and GSPro.
    /// </summary>
    public const string ViewAndGsProMode = "UneekorViewAndGsPro";

    /// <summary>
    /// Set when the Uneekor Launcher reported "Device Not Ready" on the last GSPro tile
    /// launch; cleared at the start of every fresh launch attempt.
    /// </summary>
    public static volatile bool LaunchMonitorNotReady;

    /// <summary>Process name of the Uneekor VIEW simulator.</summary>
    private const string ViewProcessName = "VIEW";

    public static bool IsViewAndGsPro(string mode) =>
        string.Equals(mode, ViewAndGsProMode, StringComparison.OrdinalIgnoreCase);

    public static bool UsesUneekorLauncher(string mode) =>
        string.Equals(mode, "Uneekor3rdParty", StringComparison.OrdinalIgnoreCase) || IsViewAndGsPro(mode);

    // Serializes launches, stops and restarts so two attempts cannot race each other
    // and double-start VIEW or GSPro.
    private static readonly object SessionGate = new();

    // How long a restart waits for the app to go away before escalating, and how long it
    // gets to come back. Generous on purpose: gracefully closing GSPro is slow.
    private static readonly TimeSpan GoneBudget = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan BackBudget = TimeSpan.FromSeconds(45);

    /// <summary>
    /// The simulator's own helper processes, which must go with VIEW. SwingMx is left
    /// running after a session ends, and a second VIEW started over a live SwingMx is
    /// not a dependable replacement.
    /// </summary>
    private static readonly string[] ViewHelperProcesses = { "SwingMx", "SubVIEW" };

    // How long the GSPro connector window is watched for, so it can be minimized when it appears.
    private static readonly TimeSpan ConnectorWatchBudget = TimeSpan.FromSeconds(120);

    // Launcher tile timings.
    private static readonly TimeSpan TileReadyBudget = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan NavigateBudget = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ProcessBudget = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan ThirdPartyGrace = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan UneekorCloseGrace = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan InertLauncherGrace = TimeSpan.FromSeconds(10);

    public static void LaunchForSession(AppConfig config)
    {
        // Monitor locks are re-entrant, so the admin restarts, which already hold this gate, can
        // call back into the launch and stop paths on the same thread without deadlocking.
        lock (SessionGate)
        {
            // This is cleared before every fresh attempt, so the flag only ever reflects the most
            // recent GSPro tile launch. ClickUneekorTile is the only code that sets it again.
            LaunchMonitorNotReady = false;
            LaunchForSessionCore(config);
        }
    }

    /// <summary>
    /// Advanced Mode sibling of <see cref="LaunchForSession"/>. Serialized with
    /// <see cref="StopAdvancedForSession"/> on the same gate, so a stop and a fresh
    /// launch cannot interleave.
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
    /// Advanced Mode sibling of <see cref="StopForSession"/> — two apps (VIEW and GSPro)
    /// must both be stopped.
    /// </summary>
    public static void StopAdvancedForSession(AppConfig config)
    {
        lock (SessionGate)
        {
            StopAdvancedForSessionCore(config);
        }
    }

    // Core bodies — the caller already holds SessionGate (re-entrant). Split out so
    // session-management operations compose without copying a mode branch.
    private static void LaunchForSessionCore(AppConfig config)
    {
        switch (config.SessionLaunchMode)
        {
            case "Uneekor3rdParty":
                // The watch is armed before the tile click for the same reason: the connector can
                // appear within the tile-to-GSPro window.
                GsProConnectWindow.MinimizeWhenItAppears(ConnectorWatchBudget);
                ClickUneekorTile(config);
                break;
            case "GsProOnly":
                GsProConnectWindow.MinimizeWhenItAppears(ConnectorWatchBudget);
                Launch(config.GsProExePath, "", "GSPro");
                break;
            case ViewAndGsProMode:
                // Advanced Mode reaches its launch through the normal session entry point. The
                // gate is already held here, so the core body is called directly.
                LaunchAdvancedForSessionCore(config);
                break;
        }
    }

    private static void LaunchAdvancedForSessionCore(AppConfig config)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            ActivityLog.Write("session.launch", "Advanced Mode: starting Uneekor VIEW (Practice tile) and GSPro together");

            // The minimize watch is armed before anything starts, so a connector window that
            // appears quickly is still caught.
            GsProConnectWindow.MinimizeWhenItAppears(ConnectorWatchBudget);

            // Both at once — they are independent, and the VIEW path's tile wait can
            // take a while.
            var viewTask = Task.Run(() => StartViewViaPracticeTile(config, sw));
            var gsProTask = Task.Run(() => Launch(config.GsProExePath, "", "GSPro"));
            // Both bodies catch their own exceptions, so this wait ends when both paths have
            // finished trying. The status check that follows then reports what actually came up.
            Task.WaitAll(viewTask, gsProTask);

            // Both have been asked to start; say which one is absent, loudly, rather than
            // letting the logs read as a clean start.
            bool viewUp = IsViewRunning();
            bool gsProUp = IsSessionAppRunning();
            string statusLine =
                $"Advanced Mode after {sw.Elapsed.TotalSeconds:0.0}s — " +
                $"VIEW running: {viewUp}, GSPro running: {gsProUp}";
            if (viewUp && gsProUp)
                ActivityLog.Write("session.launch", statusLine);
            else
                ActivityLog.Write("session.launch",
                    statusLine + ". Start the missing one manually.\n" +
                    UneekorLauncherClient.DescribeLauncherProcesses(), Severity.Error);
        }
        catch (Exception ex)
        {
            // Logging is wrapped on its own, so a failing log write cannot throw out of a launch
            // that runs under the session gate.
            try { ActivityLog.Write("session.launch", "Advanced Mode launch FAILED: " + ex.Message, Severity.Error); } catch { }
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
                // GSPro only — VIEW is not ours to close.
                KillGsPro();
                break;
            case ViewAndGsProMode:
                // The core body is called here because this path already holds SessionGate.
                StopAdvancedForSessionCore(config);
                break;
        }
    }

    private static void StopSimulatorOnly(AppConfig config)
    {
        // Like StopForSessionCore, with the VIEW teardown left out in Advanced Mode —
        // the Restart GSPro path keeps VIEW alive.
        if (SessionAppLauncher.IsViewAndGsPro(config.SessionLaunchMode))
        {
            // Only GSPro and its connector are killed here. VIEW and its helpers keep running for
            // the Restart GSPro path.
            SessionAppLauncher.KillGsPro();
            return;
        }
        StopForSessionCore(config);
    }

    private static void LaunchSimulatorOnly(AppConfig config)
    {
        // GSPro alone in Advanced Mode — VIEW is untouched.
        if (SessionAppLauncher.IsViewAndGsPro(config.SessionLaunchMode))
        {
            // This mirrors the GSPro half of LaunchAdvancedForSessionCore without touching the
            // VIEW task.
            GsProConnectWindow.MinimizeWhenItAppears(ConnectorWatchBudget);
            Launch(config.GsProExePath, "", "GSPro");
        }
        else
            LaunchForSessionCore(config);
    }

    /// <summary>
    /// Advanced Mode session end: GSPro is asked to close first, then its connector
    /// (which usually exits on its own once GSPro is gone), then VIEW and its helper
    /// processes. Anything that does not close within its grace period is forced.
    /// </summary>
    private static void StopAdvancedForSessionCore(AppConfig config)
    {
        try
        {
            // GSPro is closed first because its connector usually exits once GSPro is gone.
            // Closing them in the other order would force the connector for no reason.
            var results = new List<string> { CloseGracefully("GSPro", TimeSpan.FromSeconds(20)) };

            if (WaitForExit("GSPconnect", TimeSpan.FromSeconds(10)))
                results.Add("GSPconnect: exited on its own after GSPro closed");
            else
                results.Add(CloseGracefully("GSPconnect", TimeSpan.FromSeconds(8)));

            // VIEW is closed before its helpers. SwingMx must not outlive VIEW, because a later
            // VIEW started over a live SwingMx is not a dependable replacement.
            results.Add(CloseGracefully(ViewProcessName, TimeSpan.FromSeconds(20)));
            foreach (string helper in ViewHelperProcesses)
                results.Add(CloseGracefully(helper, TimeSpan.FromSeconds(5)));

            // Only GSPro, GSPconnect and VIEW are counted. A helper still alive does not raise the
            // severity to Error.
            int leftAlive = Process.GetProcessesByName("GSPro").Length
                          + Process.GetProcessesByName("GSPconnect").Length
                          + Process.GetProcessesByName(ViewProcessName).Length;

            ActivityLog.Write("session.stop", "Advanced Mode session ended — " + string.Join(" | ", results),
                leftAlive == 0 ? Severity.Info : Severity.Error);
        }
        catch (Exception ex)
        {
            try { ActivityLog.Write("session.stop", "Advanced Mode session end FAILED: " + ex.Message, Severity.Error); } catch { }
        }
    }

    private static void StopUneekorSession(AppConfig config)
    {
        try
        {
            // The Launcher's Exit ends the session; GSPro should then close on its own.
            var (ok, detail) = UneekorLauncherClient.StopSessionAsync(config.UneekorCdpPort).GetAwaiter().GetResult();

            // After the Launcher's Exit, GSPro gets UneekorCloseGrace (15s) to leave on its own
            // before it is closed directly.
            if (!WaitForExit("GSPro", UneekorCloseGrace))
            {
                // Still running after the grace period: close it, and its connector with it.
                string gsProClose = CloseGracefully("GSPro", TimeSpan.FromSeconds(20));
                // The connector is closed only if one is present, so the log gets no "not running"
                // note when it already left with GSPro.
                string connectorClose = Process.GetProcessesByName("GSPconnect").Length > 0
                    ? " | " + CloseGracefully("GSPconnect", TimeSpan.FromSeconds(8))
                    : "";
                detail += $" | GSPro still running {UneekorCloseGrace.TotalSeconds:0}s after Exit — {gsProClose}{connectorClose}";
            }

            // The severity follows only the Launcher's Exit result. A forced GSPro close is still
            // logged as Info when the Exit succeeded.
            ActivityLog.Write("session.stop", ok ? "Uneekor session ended — " + detail : "Uneekor session end FAILED — " + detail,
                ok ? Severity.Info : Severity.Error);
        }
        catch (Exception ex)
        {
            try { ActivityLog.Write("session.stop", "Uneekor session end FAILED: " + ex.Message, Severity.Error); } catch { }
        }
    }

    /// <summary>
    /// Admin "Restart GSPro".
    ///
    /// Stops GSPro, waits for it to be gone (terminating it if it hangs), then brings it
    /// back through the same path a session start uses.
    /// </summary>
    public static (bool Done, string Detail) RestartSessionApp(AppConfig config)
    {
        lock (SessionGate)   // can't interleave with a mid-session LaunchForSession
        {
            var results = new List<string>();
            // SIMULATOR ONLY — in Advanced Mode VIEW stays up.
            StopSimulatorOnly(config);

            // StopSimulatorOnly may only have asked GSPro to close. This wait, followed by a kill
            // and a 10s second wait, makes sure no second GSPro is started over a running one.
            if (!WaitForExit("GSPro", GoneBudget))
            {
                KillGsPro();
                // If GSPro is still up after the kill, the relaunch is skipped and the result is
                // false.
                if (!WaitForExit("GSPro", TimeSpan.FromSeconds(10)))
                    return (false, "GSPro would not close, so it was not restarted.");
                results.Add("GSPro did not close on its own; terminated");
            }
            results.Add("GSPro stopped");

            LaunchMonitorNotReady = false; // re-learned by the start that follows
            LaunchSimulatorOnly(config);

            bool came = WaitForSessionApp(BackBudget);
            // Coming back is judged by process presence only, within BackBudget (45s).
            results.Add(came ? "GSPro came back" : $"GSPro did not come back within {BackBudget.TotalSeconds:0}s");
            return (came, string.Join("; ", results));
        }
    }

    /// <summary>
    /// Admin "Restart View".
    ///
    /// VIEW and its helper processes are closed first, then VIEW is started again
    /// through the Launcher's Practice tile. GSPro is not touched.
    /// </summary>
    public static (bool Done, string Detail) RestartView(AppConfig config)
    {
        lock (SessionGate)   // can't interleave with a mid-session LaunchForSession
        {
            // A VIEW restart needs the Launcher's Practice tile, which only the Uneekor launch
            // modes use.
            if (!UsesUneekorLauncher(config.SessionLaunchMode))
                return (false, "Uneekor VIEW cannot be restarted on a bay whose launch mode is " + config.SessionLaunchMode + ".");

            var results = new List<string> { CloseGracefully(ViewProcessName, TimeSpan.FromSeconds(20)) };
            foreach (string helper in ViewHelperProcesses)
                results.Add(CloseGracefully(helper, TimeSpan.FromSeconds(5)));

            // VIEW is started again only once every VIEW process is gone. Launching over a closing
            // instance could leave two, or none.
            if (!WaitForExit(ViewProcessName, GoneBudget))
                return (false, "Uneekor VIEW would not close, so it was not restarted. | " + string.Join(" | ", results));

            StartViewViaPracticeTile(config, Stopwatch.StartNew());

            bool came = WaitForView(BackBudget);
            results.Add(came ? "VIEW came back" : $"VIEW did not come back within {BackBudget.TotalSeconds:0}s");
            return (came, string.Join(" | ", results));
        }
    }

    /// <summary>
    /// Admin "Restart Everything" — VIEW first (in Advanced Mode, or when VIEW is
    /// running on a Uneekor3rdParty bay), then GSPro.
    /// </summary>
    public static (bool Done, string Detail) RestartEverything(AppConfig config)
    {
        lock (SessionGate)   // can't interleave with a mid-session LaunchForSession
        {
            var results = new List<string>();
            bool viewOk = true;
            // On a Uneekor3rdParty bay VIEW is restarted only if it is already running, so a bay
            // that never used VIEW does not get one started.
            if (SessionAppLauncher.IsViewAndGsPro(config.SessionLaunchMode) || (string.Equals(config.SessionLaunchMode, "Uneekor3rdParty", StringComparison.OrdinalIgnoreCase) && SessionAppLauncher.IsViewRunning()))
            {
                // RestartView takes SessionGate again. This is fine because the gate is re-entrant
                // and this thread already holds it.
                var (viewDone, viewDetail) = RestartView(config);
                viewOk = viewDone;
                results.Add("VIEW: " + viewDetail);
            }

            var (appOk, appDetail) = RestartSessionApp(config);
            results.Add("GSPro: " + appDetail);
            // A VIEW failure does not stop the GSPro restart. Both always run, and the result is
            // true only when both succeeded.
            return (viewOk && appOk, string.Join(" | ", results));
        }
    }

    /// <summary>
    /// Admin "Restart GSPro Connector".
    ///
    /// Bounces only the GSPconnect process; VIEW and GSPro are untouched.
    /// </summary>
    public static (bool Done, string Detail) RestartConnector(AppConfig config)
    {
        lock (SessionGate)   // can't interleave with a mid-session LaunchForSession
        {
            string exe = config.GsProConnectExePath;
            // Checking the path before anything is stopped means a misconfigured connector path
            // never leaves the bay with no connector at all.
            if (string.IsNullOrWhiteSpace(exe))
                return (false, "GSPro connector path is not configured.");
            if (!File.Exists(exe))
                return (false, "GSPro connector not found at \"" + exe + "\".");

            var results = new List<string>();
            try
            {
                Process[] conns = Process.GetProcessesByName("GSPconnect");
                foreach (Process p in conns)
                {
                    // The inner try records a failed kill and moves on to the next process. The
                    // finally disposes every Process either way.
                    try { try { p.Kill(entireProcessTree: true); p.WaitForExit(5000); } catch (Exception ex) { results.Add("kill failed: " + ex.Message); } }
                    finally { p.Dispose(); }
                }
                // This counts the processes found, not the ones that exited. Failed kills are
                // listed separately above.
                results.Add($"stopped {conns.Length} connector process(es)");

                // Minimized, like the production launch.
                GsProConnectWindow.MinimizeWhenItAppears(ConnectorWatchBudget);
                Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = Path.GetDirectoryName(exe) ?? "", UseShellExecute = true });

                // Confirm it actually stayed up: a connector that exits immediately is how
                // a wrong install path looks.
                DateTime deadline = DateTime.UtcNow + TimeSpan.FromSeconds(5);
                bool up = false;
                while (DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(500);
                    up = Process.GetProcessesByName("GSPconnect").Length > 0;
                    // This breaks only once the connector is up and more than about 2s have
                    // passed. For example, with a 5s deadline the first check is at 0.5s, and a
                    // break is allowed only after 2s. A connector that starts and then dies inside
                    // that window reads as not running.
                    if (up && DateTime.UtcNow > deadline - TimeSpan.FromSeconds(3)) break;   // it has had ~2s — enough to tell
                }
                results.Add(up ? "connector running" : "connector did not stay running");
                return (up, string.Join("; ", results));
            }
            catch (Exception ex)
            {
                results.Add("ERROR: " + ex.Message);
                return (false, string.Join("; ", results));
            }
        }
    }

    // Immediate kill of GSPro and its connector.
    private static void KillGsPro()
    {
        try
        {
            // The count includes only kill calls that did not throw, across both names. Zero is
            // logged as "not running" even if a kill failed.
            int killed = 0;
            // GSPro and its private connector (GSPconnect) go together; neither
            // is useful without the other.
            foreach (string name in new[] { "GSPconnect", "GSPro" })
            {
                // The connector is killed before GSPro, so it cannot react to GSPro disappearing.
                foreach (var p in Process.GetProcessesByName(name))
                {
                    try { p.Kill(entireProcessTree: true); killed++; } catch { }
                }
            }
            ActivityLog.Write("session.stop", killed > 0 ? $"GSPro terminated ({killed} process(es))" : "GSPro was not running");
        }
        catch (Exception ex) { try { ActivityLog.Write("session.stop", "GSPro terminate FAILED: " + ex.Message, Severity.Error); } catch { } }
    }

    /// <summary>True once GSPro is running.</summary>
    public static bool IsSessionAppRunning() => Process.GetProcessesByName("GSPro").Length > 0;

    /// <summary>The Uneekor simulator itself — distinct from the Launcher WebView,
    /// which is only the thing that STARTS it.</summary>
    public static bool IsViewRunning() => Process.GetProcessesByName(ViewProcessName).Length > 0;

    /// <summary>Polls for VIEW up to timeout; returns its final detected state.</summary>
    public static bool WaitForView(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (IsViewRunning()) return true;
            Thread.Sleep(500);
        }
        // A final check past the deadline, so an app that appears during the last 500ms sleep is
        // still reported as up.
        return IsViewRunning();
    }

    /// <summary>Polls for GSPro up to timeout; returns its final detected state.</summary>
    public static bool WaitForSessionApp(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (IsSessionAppRunning()) return true;
            Thread.Sleep(500);
        }
        // A final check past the deadline, so an app that appears during the last 500ms sleep is
        // still reported as up.
        return IsSessionAppRunning();
    }

    // =========================================================================
    // Starting GSPro through the Uneekor Launcher's own "GSPro" tile.
    // =========================================================================

    private static void ClickUneekorTile(AppConfig config)
    {
        try
        {
            if (IsSessionAppRunning())
            {
                ActivityLog.Write("session.launch", "GSPro already running — Uneekor tile click skipped");
                return;
            }

            var sw = Stopwatch.StartNew();
            if (TryClickAndWait(config, 1, sw, out string firstWhy))
                return;
            ActivityLog.Write("session.launch", "Attempt 1: " + firstWhy, Severity.Warn);

            // Device Not Ready is not retried and the Launcher is not recycled. A restart cannot
            // bring up a launch monitor that is off or disconnected.
            if (firstWhy.Contains("Device Not Ready", StringComparison.OrdinalIgnoreCase))
            {
                LaunchMonitorNotReady = true;
                ActivityLog.Write("session.launch",
                    "GSPro NOT launched: the Uneekor Launcher reports 'Device Not Ready' — the launch monitor is off or not connected. " +
                    "Turn it on (or check its cable/network); the Launcher was left running.", Severity.Error);
                return;
            }

            // GSPro can come up after attempt 1 gave up. This check stops a Launcher recycle from
            // killing a session that just started.
            if (IsSessionAppRunning())
            {
                ActivityLog.Write("session.launch", $"GSPro came up late ({sw.Elapsed.TotalSeconds:0.0}s) — nothing further to do");
                return;
            }

            ActivityLog.Write("session.launch", "GSPro did not start — restarting the Uneekor Launcher and trying once more", Severity.Warn);
            string launchScript = Path.Combine(AppContext.BaseDirectory, "Tools", "launch_uneekor.cmd");
            var (recycled, recycleDetail) = UneekorLauncherClient.RecycleLauncherAsync(config.UneekorCdpPort, launchScript)
                                                                 .GetAwaiter().GetResult();
            ActivityLog.Write("session.launch", "Launcher restart: " + recycleDetail, recycled ? Severity.Info : Severity.Error);

            // The second click is made only if the Launcher recycle succeeded. Otherwise the
            // method falls through to the final manual-start error.
            if (recycled)
            {
                if (TryClickAndWait(config, 2, sw, out string secondWhy))
                    return;
                ActivityLog.Write("session.launch", "Attempt 2: " + secondWhy, Severity.Warn);
            }

            ActivityLog.Write("session.launch",
                $"GSPro FAILED to launch ({sw.Elapsed.TotalSeconds:0.0}s). Start it manually.\n" +
                UneekorLauncherClient.DescribeLauncherProcesses(), Severity.Error);
        }
        catch (Exception ex)
        {
            try { ActivityLog.Write("session.launch", "Uneekor tile click FAILED: " + ex.Message, Severity.Error); } catch { }
        }
    }

    private static bool TryClickAndWait(AppConfig config, int attempt, Stopwatch sw, out string why)
    {
        int port = config.UneekorCdpPort;

        var (tileReady, tileWhy) = UneekorLauncherClient.WaitForTileAsync(port, TileReadyBudget).GetAwaiter().GetResult();
        if (!tileReady)
        {
            string parkedPage = UneekorLauncherClient.GetLocationAsync(port).GetAwaiter().GetResult() ?? "unknown";
            // A null location is mapped to "unknown" and left alone. Only a known page outside
            // /home is treated as left over from a previous session and sent back to the tile
            // grid.
            if (parkedPage != "unknown" && !parkedPage.StartsWith("/home", StringComparison.OrdinalIgnoreCase))
            {
                ActivityLog.Write("session.launch", $"Launcher parked on {parkedPage} from a previous session — " +
                    "returning it to the tile grid", Severity.Warn);
                var (returned, returnDetail) = UneekorLauncherClient.StopSessionAsync(port).GetAwaiter().GetResult();
                ActivityLog.Write("session.launch", "Return to tile grid: " + returnDetail, returned ? Severity.Info : Severity.Warn);
                (tileReady, tileWhy) = UneekorLauncherClient.WaitForTileAsync(port, TileReadyBudget).GetAwaiter().GetResult();
            }
        }
        if (!tileReady)
        {
            why = "GSPro tile never appeared — " + tileWhy;
            return false;
        }

        string pageSocketUrl = UneekorLauncherClient.GetPageWebSocketUrlAsync(port).GetAwaiter().GetResult();
        using LauncherDiagnostics diagnostics = LauncherDiagnostics.Start(port, pageSocketUrl);

        var (clicked, clickWhy) = UneekorLauncherClient.StartGsProTileAsync(port).GetAwaiter().GetResult();
        if (!clicked)
        {
            why = "tile click did not land — " + clickWhy;
            return false;
        }

        // The page never leaving /home means the click had no effect. GSPro still gets
        // InertLauncherGrace before this attempt counts as failed and the Launcher is recycled.
        if (!WaitForNavigation(port, NavigateBudget, out string landedOn))
        {
            ActivityLog.Write("session.launch",
                $"Clicked but Launcher still on {landedOn} after {NavigateBudget.TotalSeconds:0}s — " +
                $"giving GSPro {InertLauncherGrace.TotalSeconds:0}s before restarting the Launcher", Severity.Warn);
            if (WaitForSessionApp(InertLauncherGrace))
            {
                ActivityLog.Write("session.launch",
                    $"GSPro launched in {sw.Elapsed.TotalSeconds:0.0}s (attempt {attempt}, {clickWhy}, " +
                    $"page never left {landedOn})");
                why = "";
                return true;
            }
            // 15s of navigation plus 10s of inert grace, so the message reports 25s.
            why = $"clicked ({clickWhy}) but the Launcher never left {landedOn} and GSPro did not start " +
                  $"within {(NavigateBudget + InertLauncherGrace).TotalSeconds:0}s — Launcher appears inert\n" +
                  diagnostics.Report();
            return false;
        }

        if (WaitForSessionApp(ThirdPartyGrace))
        {
            ActivityLog.Write("session.launch",
                $"GSPro launched in {sw.Elapsed.TotalSeconds:0.0}s (attempt {attempt}, {clickWhy}, page {landedOn})");
            why = "";
            return true;
        }

        // The Launcher may sit on its third-party search page without starting GSPro itself.
        if (UneekorLauncherClient.IsWaitingForThirdPartyAsync(port).GetAwaiter().GetResult())
        {
            ActivityLog.Write("session.launch",
                "Launcher is waiting for GSPro ('Third-party Searching') and did not start it — starting GSPro directly");
            GsProConnectWindow.MinimizeWhenItAppears(ConnectorWatchBudget);
            Launch(config.GsProExePath, "", "GSPro");
        }

        // The grace period already spent is subtracted, so the whole post-navigation wait stays at
        // ProcessBudget. With 45s and 15s, this allows 30s more.
        if (WaitForSessionApp(ProcessBudget - ThirdPartyGrace))
        {
            ActivityLog.Write("session.launch",
                $"GSPro launched in {sw.Elapsed.TotalSeconds:0.0}s (attempt {attempt}, {clickWhy}, page {landedOn})");
            why = "";
            return true;
        }

        why = $"clicked ({clickWhy}) but GSPro did not start within {ProcessBudget.TotalSeconds:0}s\n" +
              diagnostics.Report();
        return false;
    }

    private static bool WaitForNavigation(int cdpPort, TimeSpan timeout, out string whereTo)
    {
        var deadline = DateTime.UtcNow + timeout;
        whereTo = "unknown";
        while (DateTime.UtcNow < deadline)
        {
            string location = UneekorLauncherClient.GetLocationAsync(cdpPort).GetAwaiter().GetResult();
            if (!string.IsNullOrEmpty(location))
            {
                whereTo = location;
                // Empty locations are skipped, so whereTo keeps the last real page seen, or
                // "unknown" if none was ever read.
                if (!location.StartsWith("/home", StringComparison.OrdinalIgnoreCase)) return true;
            }
            Thread.Sleep(500);
        }
        return false;
    }

    private static void Launch(string exePath, string args, string label)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(exePath))
            {
                // A blank path is logged and skipped rather than thrown, so a bay missing its
                // GSPro path still gets its other launch steps.
                ActivityLog.Write("session.launch", label + " launch skipped — no path configured (Admin → General → Session App Launch)", Severity.Error);
                return;
            }
            if (!File.Exists(exePath))
            {
                ActivityLog.Write("session.launch", label + " launch FAILED — file not found: " + exePath, Severity.Error);
                return;
            }
            // The running check uses the exe's file name without its extension. A process of that
            // name from any path counts as already running, and no second copy is started.
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath)).Length > 0)
            {
                ActivityLog.Write("session.launch", label + " already running — not relaunched");
                return;
            }

            // UseShellExecute starts the app as if opened from the desktop. The working directory
            // is the exe's folder, so files it opens by relative path resolve next to it.
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = args ?? "",
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? "",
                UseShellExecute = true
            });
            ActivityLog.Write("session.launch", label + " launched: " + exePath);
        }
        catch (Exception ex)
        {
            try { ActivityLog.Write("session.launch", label + " launch FAILED: " + ex.Message, Severity.Error); } catch { }
        }
    }

    /// <summary>
    /// Starts Uneekor VIEW through the Launcher's Practice tile, returning the Launcher
    /// to its tile grid first if a previous session left it on another page.
    /// </summary>
    private static void StartViewViaPracticeTile(AppConfig config, Stopwatch sw)
    {
        try
        {
            // If VIEW is already up, the click is skipped. A second click could start a second
            // VIEW.
            if (IsViewRunning())
            {
                ActivityLog.Write("session.launch", "Uneekor VIEW already running — Practice tile click skipped");
                return;
            }

            int port = config.UneekorCdpPort;

            var (tileReady, tileWhy) = UneekorLauncherClient.WaitForPracticeTileAsync(port, TileReadyBudget)
                                                            .GetAwaiter().GetResult();
            if (!tileReady)
            {
                string page = UneekorLauncherClient.GetLocationAsync(port).GetAwaiter().GetResult() ?? "unknown";
                // As with the GSPro tile, a page left over from a previous session is sent back to
                // the tile grid once before giving up.
                if (page != "unknown" && !page.StartsWith("/home", StringComparison.OrdinalIgnoreCase))
                {
                    ActivityLog.Write("session.launch", $"Launcher parked on {page} from a previous session — " +
                        "returning it to the tile grid", Severity.Warn);
                    var (returned, returnDetail) = UneekorLauncherClient.StopSessionAsync(port).GetAwaiter().GetResult();
                    ActivityLog.Write("session.launch", "Return to tile grid: " + returnDetail, returned ? Severity.Info : Severity.Warn);
                    (tileReady, tileWhy) = UneekorLauncherClient.WaitForPracticeTileAsync(port, TileReadyBudget).GetAwaiter().GetResult();
                }
            }
            if (!tileReady)
            {
                ActivityLog.Write("session.launch", "Practice tile never appeared — " + tileWhy, Severity.Error);
                return;
            }

            var (clicked, clickWhy) = UneekorLauncherClient.StartPracticeTileAsync(port).GetAwaiter().GetResult();
            if (!clicked)
            {
                ActivityLog.Write("session.launch", "Practice tile click did not land — " + clickWhy, Severity.Error);
                return;
            }

            // The elapsed time logged is taken from the caller's stopwatch, so in Advanced Mode it
            // includes time spent before this task started.
            if (WaitForView(ProcessBudget))
            {
                ActivityLog.Write("session.launch", $"Uneekor VIEW launched in {sw.Elapsed.TotalSeconds:0.0}s ({clickWhy})");
            }
            else
            {
                ActivityLog.Write("session.launch",
                    $"Practice tile clicked ({clickWhy}) but VIEW did not start within {ProcessBudget.TotalSeconds:0}s", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            try { ActivityLog.Write("session.launch", "Practice tile click FAILED: " + ex.Message, Severity.Error); } catch { }
        }
    }

    private static bool WaitForExit(string processName, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (Process.GetProcessesByName(processName).Length == 0) return true;
            Thread.Sleep(500);
        }
        // One last check after the deadline, so a process that exits during the final sleep still
        // counts as gone.
        return Process.GetProcessesByName(processName).Length == 0;
    }

    /// <summary>
    /// Closes every instance of <paramref name="processName"/> NICELY — WM_CLOSE to its main
    /// window, exactly the Exit-button click — and gives it <paramref name="wait"/> to leave
    /// on its own. A process with no window, or one that refuses the close, is terminated;
    /// so is anything still running when the grace runs out.
    /// </summary>
    private static string CloseGracefully(string processName, TimeSpan wait)
    {
        var procs = Process.GetProcessesByName(processName);
        // An empty list returns at once, so a stop on an app that is not running costs no wait.
        if (procs.Length == 0) return processName + ": not running";

        var notes = new List<string>();
        foreach (var p in procs)
        {
            try
            {
                // A window handle alone is not enough. If CloseMainWindow returns false, the
                // message was not delivered, and the process is terminated at once.
                if (p.MainWindowHandle != IntPtr.Zero && p.CloseMainWindow())
                {
                    notes.Add($"pid {p.Id} asked to close");
                }
                else
                {
                    p.Kill(entireProcessTree: true);
                    notes.Add($"pid {p.Id} had no window — terminated");
                }
            }
            catch (Exception ex)
            {
                notes.Add($"pid {p.Id}: {ex.Message}");
            }
        }

        // One shared wait covers every instance. All of them have been asked to close before the
        // grace period starts, so the total time is about the wait, not the wait multiplied by the
        // process count.
        if (WaitForExit(processName, wait))
            return processName + ": exited (" + string.Join("; ", notes) + ")";

        // Still running after the grace period: force the stragglers.
        foreach (var p in Process.GetProcessesByName(processName))
        {
            try
            {
                p.Kill(entireProcessTree: true);
                notes.Add($"pid {p.Id} did not exit in {wait.TotalSeconds:0}s — terminated");
            }
            catch (Exception ex)
            {
                notes.Add($"pid {p.Id} terminate failed: {ex.Message}");
            }
        }
        return processName + ": forced (" + string.Join("; ", notes) + ")";
    }
}
