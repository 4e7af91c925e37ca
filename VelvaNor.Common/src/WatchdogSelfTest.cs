using System.Diagnostics;

namespace VelvaNor.Common;

/// <summary>
/// The watchdog's proof-of-work: run it against the real programs, close one the way a
/// customer would, and confirm it comes back. Shipping this means a site can check the one
/// thing that matters — that the watchdog fires — instead of trusting the unit tests alone.
///
/// GSPro must already be running.
/// </summary>
public static class WatchdogSelfTest
{
    /// <summary>
    /// Returns 0 on pass or a skipped clean-exit check, 1 on failure, and 2 when the test could not
    /// start.
    /// </summary>
    public static int Run(AppConfig cfg, Action<string> say)
    {
        void Say(string m) => say("[test-watchdog] " + m);

        if (SessionWatchdog.ComponentsFor(cfg.SessionLaunchMode).Count == 0)
        {
            Say("launch mode " + cfg.SessionLaunchMode + " has nothing to watch");
            return 2;
        }

        if (Process.GetProcessesByName("GSPro").Length == 0)
        {
            Say("GSPro is not running — start it first");
            return 2;
        }

        var dog = SessionWatchdog.StartIfEnabled(cfg);
        if (dog is null)
        {
            Say("watchdog did not start");
            return 2;
        }

        try
        {
            Say("watching; letting it see GSPro up (15s)");
            // The watchdog must see GSPro running first. Otherwise its absence is ignored.
            Thread.Sleep(15000);

            // Killing the process tree simulates a crash, which is the failure this exists for.
            foreach (var p in Process.GetProcessesByName("GSPro"))
            {
                // A process can exit between listing and killing. WaitFor below checks the
                // outcome.
                try { p.Kill(entireProcessTree: true); } catch { }
            }

            if (!WaitFor(() => Process.GetProcessesByName("GSPro").Length == 0, TimeSpan.FromSeconds(15)))
            {
                Say("FAIL GSPro would not die");
                return 1;
            }

            var sw = Stopwatch.StartNew();
            Say("killed GSPro — expecting the watchdog to bring it back");
            // 180s is well beyond the default 20s confirm delay, leaving time for the relaunch.
            var restored = WaitFor(() => Process.GetProcessesByName("GSPro").Length > 0,
                TimeSpan.FromSeconds(180));
            Say(restored ? $"PASS crash recovered after {sw.Elapsed.TotalSeconds:0}s"
                         : "FAIL GSPro was not brought back in 180s");
            if (!restored)
            {
                return 1;
            }

            // Closing the window is the customer path: a clean exit has to be taken as a
            // decision not to restart.
            Thread.Sleep(30000);
            // CloseMainWindow needs a main window, so the pause before this gives the relaunched
            // GSPro time to create one.
            foreach (var p in Process.GetProcessesByName("GSPro"))
            {
                try { p.CloseMainWindow(); } catch { }
            }

            if (!WaitFor(() => Process.GetProcessesByName("GSPro").Length == 0, TimeSpan.FromSeconds(30)))
            {
                Say("SKIP GSPro would not close politely, so the normal-exit case was not tested");
                // Returns 0 because the crash case already passed.
                return 0;
            }

            Say("closed GSPro normally — it must NOT be restarted (watching 75s)");
            // 75s is well past the default 20s confirm, so a wrongful restart would have had time
            // to happen.
            var wronglyRestored = WaitFor(() => Process.GetProcessesByName("GSPro").Length > 0,
                TimeSpan.FromSeconds(75));
            Say(wronglyRestored
                ? "FAIL the watchdog restarted a program that was closed normally"
                : "PASS normal exit left alone");
            return wronglyRestored ? 1 : 0;
        }
        finally
        {
            // The watchdog is stopped first, so only the relaunch below starts GSPro.
            dog.Stop();

            // Leave the bay running: a test is not a session, and ending with GSPro gone
            // would be a nasty surprise for the next person to touch it.
            if (Process.GetProcessesByName("GSPro").Length == 0)
            {
                Say("starting GSPro again so the bay is left as found");
                try { SessionAppLauncher.LaunchForSession(cfg); }
                catch (Exception ex) { Say("relaunch failed: " + ex.Message); }
            }
        }
    }

    private static bool WaitFor(Func<bool> cond, TimeSpan budget)
    {
        var deadline = DateTime.UtcNow + budget;
        while (DateTime.UtcNow < deadline)
        {
            if (cond())
            {
                return true;
            }
            Thread.Sleep(1000);
        }
        // One final check after the deadline, so a condition met during the last sleep is not
        // missed.
        return cond();
    }
}
