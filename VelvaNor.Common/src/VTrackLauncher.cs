using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace VelvaNor.Common;

/// <summary>
/// Starts and stops GSPro from this PC through VTrack's own UI, pressing the same buttons a
/// person would.
///
/// Starting opens VTrack and gives it time to auto-launch GSPro. When it does not, VTrack's
/// Settings page is opened and its <b>Launch</b> button pressed.
///
/// Stopping closes VTrack's main window, which takes GSPro with it; VTrack is killed only when
/// the close does not take.
/// </summary>
public static class VTrackLauncher
{
    /// <summary>
    /// Processes are matched by this name, while the main window is matched by its VTrackToolKit
    /// title.
    /// </summary>
    public const string ProcessName = "LPGAgent";
    public const string AppId = "02ce737d-b4f8-4bbb-92b2-1355681ff1e8_qbntr2denpnae!App";
    // Accessible names of VTrack's buttons.
    public const string LaunchButtonName = "Launch";
    public const string ExitButtonName = "Exit";

    /// <summary>
    /// The field order must stay left, top, right, bottom to match the Win32 RECT that
    /// GetWindowRect fills.
    /// </summary>
    private struct RECT
    {
        public int L, T, R, B;
    }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr h, out RECT r);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr h, int cmd);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int hh, uint flags);

    /// <summary>
    /// True when any process of this name exists, with or without a window.
    /// </summary>
    public static bool IsRunning() => Process.GetProcessesByName(ProcessName).Length > 0;

    /// <summary>Starts VTrack, which starts GSPro.</summary>
    public static (bool ok, string detail) Launch(string? toolkitMonitor = null)
    {
        var notes = new List<string>();
        try
        {
            // While GSPro is up, VTrack is left alone and only re-placed if it is running. This
            // returns ok even when VTrack itself is not running.
            if (SessionAppLauncher.IsSessionAppRunning())
            {
                if (IsRunning()) PlaceToolkitWindow(toolkitMonitor, notes);
                return (true, "GSPro already running — VTrack not restarted. " + string.Join("; ", notes));
            }

            // VTrack already open but GSPro was closed from inside it: it will never launch GSPro
            // again on its own, so close it first and start it fresh.
            if (IsRunning())
            {
                notes.Add("VTrackToolKit was open without GSPro — restarting it so it launches GSPro");
                if (!StopVTrack(notes)) return (false, "VTrackToolKit would not close. " + string.Join("; ", notes));
            }

            // Launching through shell:AppsFolder with the app ID starts the packaged app via
            // explorer. The returned process is not VTrack's, so readiness is polled by process
            // name.
            Process.Start(new ProcessStartInfo("explorer.exe", "shell:AppsFolder\\" + AppId) { UseShellExecute = true });
            notes.Add("started VTrackToolKit");

            // The process can exist before its window, so both are required before the window is
            // placed.
            if (!WaitFor(() => IsRunning() && MainWindowHandle() != IntPtr.Zero, AppStartBudget))
                return (false, $"VTrackToolKit did not open a window within {AppStartBudget.TotalSeconds}s. " + string.Join("; ", notes));

            PlaceToolkitWindow(toolkitMonitor, notes);

            // Watch for GSPro starting on its own so the Launch button is only used when needed.
            if (WaitFor(SessionAppLauncher.IsSessionAppRunning, AutoLaunchBudget))
            {
                notes.Add("GSPro started by VTrack's own auto-launch");
                // It opens over the toolkit and takes its place.
                Thread.Sleep(2000);
                PlaceToolkitWindow(toolkitMonitor, notes);
                return (true, string.Join("; ", notes));
            }
            notes.Add($"GSPro did not start by itself within {AutoLaunchBudget.TotalSeconds:0}s — trying VTrack's Launch button (VTrack 2.x)");
            return LaunchWithButton(notes);
        }
        catch (Exception ex)
        {
            notes.Add("FAILED: " + ex.Message);
            return (false, string.Join("; ", notes));
        }
    }

    private static (bool ok, string detail) LaunchWithButton(List<string> notes)
    {
        if (!EnsureSettingsOpen(UiBudget))
        {
            // The UI is recorded before the restart replaces it.
            notes.Add("VTrack UI at failure: " + DumpTree());
            // The simulator may have come up by itself in the meantime.
            if (SessionAppLauncher.IsSessionAppRunning())
                return (true, "GSPro came up while waiting for VTrack's Settings. " + string.Join("; ", notes));
            // A restart of VTrack can get a stuck Settings page loaded again.
            notes.Add("restarting VTrackToolKit and trying once more");
            var back = RestartVTrack(notes);
            // A true or false result from the restart ends the attempt. A null result falls
            // through to one more try at opening Settings.
            if (back.HasValue) return (back.Value, string.Join("; ", notes));
            if (!EnsureSettingsOpen(UiBudget))
            {
                notes.Add("VTrack UI after restart: " + DumpTree());
                // ok reports only whether GSPro happens to be running, even though Settings never
                // opened.
                return (SessionAppLauncher.IsSessionAppRunning(),
                    "VTrack's Settings page could not be opened, even after restarting VTrack. Buttons seen: "
                    + Describe() + ". " + string.Join("; ", notes));
            }
        }
        var launch = WaitForButton(LaunchButtonName, TimeSpan.FromSeconds(10));
        if (launch is null)
        {
            // An Exit button means VTrack thinks an app is already running — it never tried to start one.
            if (FindButton(ExitButtonName) is not null)
                notes.Add("VTrack shows Exit, so it thinks a simulator is running");
            notes.Add(CloseSettings() ? "closed VTrack Settings" : "VTrack Settings could not be closed");
            // Settings is closed even when there is nothing to press, and ok again reports only
            // whether GSPro is running.
            return (SessionAppLauncher.IsSessionAppRunning(),
                $"VTrack has no Launch button and did not auto-launch GSPro — turn on 'Auto-launch simulator at startup' in VTrack. Buttons seen: {Describe()}. " + string.Join("; ", notes));
        }
        // GetCurrentPattern throws when the element has no Invoke pattern; here that is caught by
        // Launch and reported as FAILED.
        Invoke(launch);
        // The note is added before the outcome of the press is known.
        notes.Add("pressed VTrack Launch");
        var gspro = WaitFor(SessionAppLauncher.IsSessionAppRunning, GsProBudget);
        notes.Add(gspro ? "GSPro is running" : $"GSPro did not start within {GsProBudget.TotalSeconds:0}s");
        // Settings is closed whatever the outcome, after the full wait for GSPro.
        notes.Add(CloseSettings() ? "closed VTrack Settings" : "VTrack Settings could not be closed");
        return (gspro, string.Join("; ", notes));
    }

    /// <summary>Closes VTrack, which takes GSPro with it.</summary>
    public static (bool ok, string detail) Exit()
    {
        try
        {
            var notes = new List<string>();
            // Nothing to close is reported as not ok.
            if (!IsRunning()) return (false, "VTrackToolKit is not running");
            if (!StopVTrack(notes)) return (false, "VTrackToolKit would not close. " + string.Join("; ", notes));
            // GSPro should close along with VTrack.
            var closed = WaitFor(() => Process.GetProcessesByName("GSPro").Length == 0, GoneBudget);
            notes.Add(closed ? "GSPro closed" : $"GSPro was still running {GoneBudget.TotalSeconds:0}s after VTrack closed");
            return (closed, "closed VTrackToolKit; " + string.Join("; ", notes));
        }
        catch (Exception ex)
        {
            return (false, "VTrack close FAILED: " + ex.Message);
        }
    }

    /// <summary>
    /// Closes VTrackToolKit by asking its main window to close, and kills it if that does not take.
    /// </summary>
    private static bool StopVTrack(List<string> notes)
    {
        // The close request's result is ignored; only the wait below decides whether VTrack went
        // away.
        foreach (var p in Process.GetProcessesByName(ProcessName))
            try
            {
                p.CloseMainWindow();
            }
            catch (Exception ex)
            {
                notes.Add("close request failed: " + ex.Message);
            }
        if (WaitFor(() => !IsRunning(), CloseBudget))
        {
            notes.Add("VTrackToolKit closed");
            return true;
        }
        // Killing it is used only when the close didn't take.
        foreach (var p in Process.GetProcessesByName(ProcessName))
            try
            {
                // This also ends any child processes. Each kill is given up to 10 s to finish, and
                // exit is then confirmed by name below.
                p.Kill(entireProcessTree: true);
                p.WaitForExit(10000);
            }
            catch (Exception ex)
            {
                notes.Add($"could not stop VTrack pid {p.Id}: {ex.Message}");
            }
        var killed = WaitFor(() => !IsRunning(), TimeSpan.FromSeconds(10));
        notes.Add(killed ? $"VTrackToolKit did not close in {CloseBudget.TotalSeconds:0}s and was killed" : "VTrackToolKit would not exit");
        return killed;
    }

    /// <summary>
    /// Its main window, titled 'VTrackToolKit …', taken from whichever of its processes owns it.
    /// </summary>
    private static IntPtr MainWindowHandle()
    {
        foreach (var p in Process.GetProcessesByName(ProcessName))
            try
            {
                p.Refresh();
                // Only a window whose title starts with VTrackToolKit counts, and the first
                // process that has one wins. Processes that exit mid-check are skipped.
                if (p.MainWindowHandle != IntPtr.Zero
                    && p.MainWindowTitle.StartsWith("VTrackToolKit", StringComparison.OrdinalIgnoreCase))
                    return p.MainWindowHandle;
            }
            catch { }
        return IntPtr.Zero;
    }

    /// <summary>
    /// VTrack restores its own size and position, so without this the toolkit appears wherever it
    /// was last left — often off the monitor GSPro is being shown on.
    /// </summary>
    private static void PlaceToolkitWindow(string? configuredDevice, List<string> notes)
    {
        try
        {
            var hwnd = MainWindowHandle();
            if (hwnd == IntPtr.Zero)
            {
                notes.Add("VTrack window not found to place");
                return;
            }
            // Monitor layout has to be read inside the DPI context to get real pixels.
            MonitorLayout.WithRealPixels(() =>
            {
                var monitors = MonitorLayout.Current();
                var chosen = ToolkitMonitor.Pick(monitors, configuredDevice);
                if (chosen is null)
                {
                    notes.Add($"only one monitor ({monitors.Count} seen) — VTrack left where it opened");
                    return 0;
                }
                // If this call fails, rect stays zeroed and the centre reads as 0,0.
                GetWindowRect(hwnd, out var rect);
                // The monitor is judged by the window's centre, so a window straddling two screens
                // counts as on the one holding its middle. For example, L=-1920 and R=0 give
                // cx=-960.
                var cx = (rect.L + rect.R) / 2;
                var cy = (rect.T + rect.B) / 2;
                if (chosen.Contains(cx, cy)) return 0;      // it is already on the chosen monitor

                // Restore first, in case it is maximised.
                ShowWindow(hwnd, 9);            // SW_RESTORE
                Thread.Sleep(300);
                // Flags 0x0044 are SWP_NOZORDER | SWP_SHOWWINDOW. The window is moved as a
                // restored 1600x900 window 100 px inside the chosen monitor first, because
                // maximising fills the monitor the window is currently on. Moving it there first
                // is what makes the maximise below land on the chosen monitor.
                SetWindowPos(hwnd, IntPtr.Zero, chosen.X + 100, chosen.Y + 100, 1600, 900, 0x0044);
                Thread.Sleep(300);
                ShowWindow(hwnd, 3);            // SW_MAXIMIZE
                // The pause gives the maximise time to settle before the rectangle is read back to
                // confirm where the window ended up.
                Thread.Sleep(500);
                GetWindowRect(hwnd, out rect);
                cx = (rect.L + rect.R) / 2;
                cy = (rect.T + rect.B) / 2;
                var placed = chosen.Contains(cx, cy);
                notes.Add(placed
                    ? $"moved VTrack to {chosen.Device} ({chosen.Width}x{chosen.Height})"
                    : $"tried to move VTrack to {chosen.Device} but it is at {rect.L},{rect.T}");
                return 0;
            });
        }
        catch (Exception ex)
        {
            notes.Add("placing VTrack failed: " + ex.Message);
        }
    }

    private static List<AutomationElement> FindWindows()
    {
        var list = new List<AutomationElement>();
        foreach (var p in Process.GetProcessesByName(ProcessName))
        {
            var c = new PropertyCondition(AutomationElement.ProcessIdProperty, p.Id);
            // Only top-level windows are searched, from every process with this name.
            foreach (AutomationElement w in AutomationElement.RootElement.FindAll(TreeScope.Children, c))
                list.Add(w);
        }
        return list;
    }

    private static AutomationElement? FindButton(string name)
    {
        var cond = new AndCondition(
            new PropertyCondition(AutomationElement.NameProperty, name),
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button));
        foreach (var win in FindWindows())
        {
            var found = win.FindFirst(TreeScope.Descendants, cond);
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// Unlike WaitFor, this makes no final check after the deadline.
    /// </summary>
    private static AutomationElement? WaitForButton(string name, TimeSpan budget)
    {
        var deadline = DateTime.UtcNow + budget;
        while (DateTime.UtcNow < deadline)
        {
            var b = FindButton(name);
            if (b is not null) return b;
            Thread.Sleep(500);
        }
        return null;
    }

    /// <summary>
    /// VTrack's Settings page is showing when its 'Game Path' label is on screen. The one check is
    /// used both to decide there is nothing to press and to confirm pressing had an effect.
    /// </summary>
    private static AutomationElement? FindSettingsLabel()
    {
        // The label can also sit on a window that is not shown, so only an on-screen match counts.
        var cond = new AndCondition(
            new PropertyCondition(AutomationElement.NameProperty, "Game Path"),
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text));
        foreach (var win in FindWindows())
        {
            var found = win.FindFirst(TreeScope.Descendants, cond);
            // The first window holding a visible label wins.
            if (found is not null && !found.Current.IsOffscreen) return found;
        }
        return null;
    }

    /// <summary>
    /// Opening Settings is not instant, and pressing the gear twice toggles it back shut, so the
    /// button is pressed at most every few seconds and only while nothing is showing. This watches
    /// and reopens rather than clicking once and giving up.
    /// </summary>
    private static bool EnsureSettingsOpen(TimeSpan budget)
    {
        var deadline = DateTime.UtcNow + budget;
        // MinValue makes the first pass press the gear at once. After that, presses are at least 8
        // s apart so a slow-opening page is not toggled shut.
        var lastClick = DateTime.MinValue;
        while (DateTime.UtcNow < deadline)
        {
            if (FindSettingsLabel() is not null) return true;
            // lastClick moves only when a gear was actually pressed, so a pass that finds no gear
            // tries again on the next 500 ms poll.
            if (DateTime.UtcNow - lastClick > TimeSpan.FromSeconds(8) && OpenSettings())
                lastClick = DateTime.UtcNow;
            Thread.Sleep(500);
        }
        return FindSettingsLabel() is not null;
    }

    private static bool OpenSettings()
    {
        foreach (var win in FindWindows())
        {
            var r = win.Current.BoundingRectangle;
            // Empty or narrower-than-600 windows are skipped, so small pop-ups owned by the same
            // process are never searched for the gear.
            if (r.IsEmpty || r.Width < 600) continue;
            var squares = new List<(AutomationElement el, System.Windows.Rect rect)>();
            foreach (AutomationElement b in win.FindAll(TreeScope.Descendants,
                         new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button)))
            {
                var br = b.Current.BoundingRectangle;
                // The gear candidates are invokable 50x50 (±2 px) buttons whose top is within 140
                // px of the window's top.
                if (br.IsEmpty || Math.Abs(br.Width - 50) > 2 || Math.Abs(br.Height - 50) > 2) continue;
                if (br.Top - r.Top > 140) continue;
                if (!(bool)b.GetCurrentPropertyValue(AutomationElement.IsInvokePatternAvailableProperty)) continue;
                squares.Add((b, br));
            }
            // Fewer than two such squares means this is not the toolbar being looked for, so
            // nothing is pressed in this window.
            if (squares.Count >= 2)
            {
                // The gear is the rightmost of them.
                Invoke(squares.OrderByDescending(s => s.rect.Left).First().el);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Shuts VTrack down and starts it again, used only to recover its Settings page when it has
    /// been left stuck. Returns true/false if restarting settled it, or null if the caller should
    /// carry on with whatever it was doing.
    /// </summary>
    private static bool? RestartVTrack(List<string> notes)
    {
        foreach (var p in Process.GetProcessesByName(ProcessName))
            try { p.Kill(entireProcessTree: true); p.WaitForExit(10000); }
            catch (Exception ex) { notes.Add($"could not stop VTrack pid {p.Id}: {ex.Message}"); }
        if (!WaitFor(() => !IsRunning(), TimeSpan.FromSeconds(15)))
        {
            notes.Add("VTrackToolKit would not exit");
            return false;
        }
        Process.Start(new ProcessStartInfo("explorer.exe", "shell:AppsFolder\\" + AppId) { UseShellExecute = true });
        // Here any top-level window is accepted, not only the titled main window.
        if (!WaitFor(() => IsRunning() && FindWindows().Any(), AppStartBudget))
        {
            notes.Add("VTrackToolKit did not open a window after the restart");
            return false;
        }
        // A cold start in 'auto-launch simulator' mode starts GSPro itself, which is the point.
        if (WaitFor(SessionAppLauncher.IsSessionAppRunning, TimeSpan.FromSeconds(12)))
        {
            notes.Add("GSPro started by VTrack's own auto-launch after the restart");
            return true;
        }
        return null;
    }

    private static string DumpTree()
    {
        var sb = new System.Text.StringBuilder();
        try
        {
            foreach (var win in FindWindows())
            {
                var r = win.Current.BoundingRectangle;
                sb.Append($"WIN '{win.Current.Name}' {win.Current.ClassName} {r.Width:0}x{r.Height:0}@{r.Left:0},{r.Top:0} off={win.Current.IsOffscreen} | ");
                foreach (AutomationElement ctr in win.FindAll(TreeScope.Descendants,
                             new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button)))
                {
                    var br = ctr.Current.BoundingRectangle;
                    if (br.IsEmpty) continue;
                    sb.Append($"BTN '{ctr.Current.Name}'/{ctr.Current.AutomationId} {br.Width:0}x{br.Height:0}@{br.Left:0},{br.Top:0}{(ctr.Current.IsOffscreen ? " off" : "")}; ");
                }
                var names = new List<string>();
                foreach (AutomationElement ctr in win.FindAll(TreeScope.Descendants,
                             new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text)))
                {
                    var nm = ctr.Current.Name;
                    if (!string.IsNullOrWhiteSpace(nm) && !ctr.Current.IsOffscreen) names.Add(nm);
                    // At most 12 visible text names per window keep the dump short.
                    if (names.Count >= 12) break;
                }
                if (names.Count > 0) sb.Append("TEXT " + string.Join(" / ", names) + " | ");
            }
            foreach (var p in Process.GetProcessesByName(ProcessName))
                sb.Append($"pid {p.Id} responding={p.Responding} ");
        }
        catch (Exception ex) { sb.Append("(dump failed: " + ex.Message + ")"); }
        var s = sb.ToString();
        // Output is cut to 1500 characters plus an ellipsis.
        return s.Length == 0 ? "no VTrack window" : (s.Length <= 1500 ? s : s[..1500] + "…");
    }

    private static string Describe()
    {
        var names = new List<string>();
        try
        {
            foreach (var win in FindWindows())
                foreach (AutomationElement ctr in win.FindAll(TreeScope.Descendants,
                             new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button)))
                {
                    var nm = ctr.Current.Name;
                    if (!string.IsNullOrWhiteSpace(nm) && !ctr.Current.IsOffscreen) names.Add('[' + nm + ']');
                }
        }
        catch { }
        // Repeated button names are listed once.
        return names.Count == 0 ? "none with a name" : string.Join(" ", names.Distinct());
    }

    private static bool CloseSettings()
    {
        // Settings can come back after it reads as closed, so it has to be seen shut for a few
        // seconds before being reported closed, and Close is pressed again for as long as it
        // keeps coming back.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        DateTime? closed = null;
        while (DateTime.UtcNow < deadline)
        {
            var label = FindSettingsLabel();
            if (label is null)
            {
                // This records when the page was first seen shut, and the time is reset below
                // whenever it reappears. The 3 s must be continuous.
                closed ??= DateTime.UtcNow;
                if (DateTime.UtcNow - closed.Value >= TimeSpan.FromSeconds(3)) return true;
                Thread.Sleep(500);
                continue;
            }
            closed = null;
            ClickSettingsX(label);
            Thread.Sleep(1500);
        }
        return FindSettingsLabel() is null;
    }

    /// <summary>
    /// The close control has no name, so it is found as the roughly 70x32 button above and to the
    /// right of the 'Game Path' label, taking the lowest such one.
    /// </summary>
    private static void ClickSettingsX(AutomationElement label)
    {
        var lr = label.Current.BoundingRectangle;
        foreach (var win in FindWindows())
        {
            var wr = win.Current.BoundingRectangle;
            if (wr.IsEmpty || wr.Width < 600) continue;
            AutomationElement? best = null;
            var bestTop = double.MinValue;
            foreach (AutomationElement b in win.FindAll(TreeScope.Descendants,
                         new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button)))
            {
                var br = b.Current.BoundingRectangle;
                // Only invokable buttons of about 70x32 (±3 px) that start above the label's top
                // and to the right of its left edge qualify. The one with the greatest Top,
                // nearest the label, is taken.
                if (br.IsEmpty || Math.Abs(br.Width - 70) > 3 || Math.Abs(br.Height - 32) > 3) continue;
                if (br.Top >= lr.Top || br.Left <= lr.Left) continue;
                if (!(bool)b.GetCurrentPropertyValue(AutomationElement.IsInvokePatternAvailableProperty)) continue;
                if (br.Top > bestTop)
                {
                    best = b;
                    bestTop = br.Top;
                }
            }
            // Only the first window holding a candidate is used. When no window has one, nothing
            // is pressed and CloseSettings keeps polling until its deadline.
            if (best is not null)
            {
                // The button can vanish between finding and pressing; that case is ignored and
                // CloseSettings looks again. Other exceptions reach the caller.
                try { Invoke(best); } catch (ElementNotAvailableException) { }
                return;
            }
        }
    }

    private static void Invoke(AutomationElement el) => ((InvokePattern)el.GetCurrentPattern(InvokePattern.Pattern)).Invoke();

    private static readonly TimeSpan AppStartBudget = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan UiBudget = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan GsProBudget = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Worst case for Exit is 20 s waiting for the close, plus up to 10 s per process to kill, plus
    /// 10 s to confirm, plus 25 s waiting for GSPro.
    /// </summary>
    private static readonly TimeSpan GoneBudget = TimeSpan.FromSeconds(25);
    // How long VTrack is given to launch GSPro on its own before pressing its Launch button.
    private static readonly TimeSpan AutoLaunchBudget = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan CloseBudget = TimeSpan.FromSeconds(20);

    /// <summary>
    /// A condition that throws counts as false. The condition is polled every 500 ms, with one last
    /// check after the deadline, so a zero timeout still checks once.
    /// </summary>
    private static bool WaitFor(Func<bool> condition, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            try { if (condition()) return true; } catch { }
            Thread.Sleep(500);
        }
        try { return condition(); } catch { return false; }
    }
}
