using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelvaNor.Common;

namespace VelvaNor.Locker
{
    /// <summary>
    /// App-specific logic layered onto the generated partial. The partial's
    /// InitializeComponent loads App.xaml; OnStartup sets the StartupUri that opens MainWindow.
    /// </summary>
    public partial class App : System.Windows.Application
    {
        private static Mutex? _singleInstanceMutex;

        // Named event the running instance listens on. A second launch with
        // "--relock" signals it and exits.
        private const string ShowEventName = "VelvaNorLocker_ShowEvent";
        private EventWaitHandle? _showEvent;

        /// <summary>
        /// Used by a <c>--preview</c> run. Null in a normal run.
        /// </summary>
        public static string? PreviewScreen { get; internal set; }
        public static AppConfig? PreviewConfig { get; internal set; }

        /// <summary>
        /// Maintainer testing aid: <c>VelvaNor.Locker --launch-mode &lt;mode&gt;</c>
        /// overrides the configured session launch mode.
        /// </summary>
        private static void ApplyLaunchModeOverride(AppConfig cfg, string[] args)
        {
            int idx = Array.FindIndex(args, a => string.Equals(a, "--launch-mode", StringComparison.OrdinalIgnoreCase));
            // Uses the first "--launch-mode" only. A trailing flag with no value is ignored.
            if (idx >= 0 && idx + 1 < args.Length) { cfg.SessionLaunchMode = args[idx + 1]; }
        }

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            // Scriptable config command line, handled by ConfigCli; exits when
            // it applies.
            {
                // A null result means the arguments are not a config command. This check runs
                // before the mutex, so config edits work while an instance is running.
                int? configExit = ConfigCli.TryRun(e.Args, Console.Out, Console.Error);
                if (configExit.HasValue)
                {
                    // Flush before Shutdown so console output is not lost at exit.
                    Console.Out.Flush();
                    Shutdown(configExit.Value);
                    return;
                }
            }

            // CI render smoke test: draws a themed test layout off-screen and
            // writes a PNG, then exits.
            if (e.Args.Length >= 2 && e.Args[0] == "--render-test")
            {
                try { RunRenderTest(e.Args[1]); }
                catch (Exception ex) { try { System.IO.File.WriteAllText(e.Args[1] + ".err.txt", ex.ToString()); } catch { } }
                Shutdown();
                return;
            }

            // Preview run: handled by PreviewRenderer, then exits before the
            // single-instance mutex.
            if (e.Args.Length >= 1 && string.Equals(e.Args[0], "--preview", StringComparison.OrdinalIgnoreCase))
            {
                Shutdown(PreviewRenderer.Run(e.Args));
                return;
            }

            // Maintainer testing aid: exercises the launcher path directly,
            // printing what it did/found, then exits.
            //   VelvaNor.Locker --test-launch [--launch-mode <mode>]
            if (e.Args.Any(a => string.Equals(a, "--test-launch", StringComparison.OrdinalIgnoreCase)))
            {
                AppConfig cfg = AppConfig.Load();
                ApplyLaunchModeOverride(cfg, e.Args);
                Console.WriteLine($"[test-launch] mode={cfg.SessionLaunchMode} cdpPort={cfg.UneekorCdpPort}");
                var sw = Stopwatch.StartNew();
                // Running on the thread pool means any awaits inside the launcher do not need the
                // UI thread that GetResult is blocking.
                Task.Run(() => SessionAppLauncher.LaunchForSession(cfg)).GetAwaiter().GetResult();
                bool runningAfter = SessionAppLauncher.IsSessionAppRunning();
                Console.WriteLine($"[test-launch] finished in {sw.Elapsed.TotalSeconds:0.0}s — simulator running: {runningAfter}");
                // Exit code is 0 on success and 3 on failure. The other test modes use the same
                // codes, except --test-watchdog (0 pass, 1 fail, 2 could not start).
                Shutdown(runningAfter ? 0 : 3);
                return;
            }

            // Maintainer testing aid: verifies StopForSession actually closes
            // the configured mode's target(s), waiting up to 30 seconds.
            //   VelvaNor.Locker --test-stop [--launch-mode <mode>]
            if (e.Args.Any(a => string.Equals(a, "--test-stop", StringComparison.OrdinalIgnoreCase)))
            {
                AppConfig cfg = AppConfig.Load();
                ApplyLaunchModeOverride(cfg, e.Args);
                Console.WriteLine($"[test-stop] mode={cfg.SessionLaunchMode}");
                var sw = Stopwatch.StartNew();
                Task.Run(() => SessionAppLauncher.StopForSession(cfg)).GetAwaiter().GetResult();
                // WaitForSessionAppGone returns true once the simulator is gone, so this result is
                // negated.
                bool stillRunning = !SessionAppLauncher.WaitForSessionAppGone(TimeSpan.FromSeconds(30));
                Console.WriteLine($"[test-stop] finished in {sw.Elapsed.TotalSeconds:0.0}s — simulator still running: {stillRunning}");
                Shutdown(stillRunning ? 3 : 0);
                return;
            }

            // Maintainer testing aid: runs the watchdog self-test with the
            // watchdog forced on.
            //   VelvaNor.Locker --test-watchdog [--launch-mode <mode>]
            if (e.Args.Any(a => string.Equals(a, "--test-watchdog", StringComparison.OrdinalIgnoreCase)))
            {
                AppConfig cfg = AppConfig.Load();
                ApplyLaunchModeOverride(cfg, e.Args);
                cfg.WatchdogEnabled = true;
                Shutdown(WatchdogSelfTest.Run(cfg, Console.WriteLine));
                return;
            }

            // Maintainer testing aid: probes early-exit detection for a
            // simulator process.
            //   VelvaNor.Locker --probe-exit [exe] [seconds]
            // The exe defaults to GSPro and the duration to 600 seconds.
            {
                int idx = Array.FindIndex(e.Args, a => string.Equals(a, "--probe-exit", StringComparison.OrdinalIgnoreCase));
                if (idx >= 0)
                {
                    // This takes whatever argument follows, even another flag. For example,
                    // "--probe-exit GSPro 30" probes GSPro for 30 seconds.
                    string exe = idx + 1 < e.Args.Length ? e.Args[idx + 1] : "GSPro";
                    // A missing or non-numeric duration falls back to 600.
                    int secs = idx + 2 < e.Args.Length && int.TryParse(e.Args[idx + 2], out int v) ? v : 600;
                    Shutdown(ProcessExitProbeCli.Run(exe, TimeSpan.FromSeconds(secs), Console.WriteLine));
                    return;
                }
            }

            // Maintainer testing aid: probes the connector link and prints the
            // snapshot; succeeds only when everything is running and healthy.
            //   VelvaNor.Locker --test-connector-link
            if (e.Args.Any(a => string.Equals(a, "--test-connector-link", StringComparison.OrdinalIgnoreCase)))
            {
                LinkSnapshot snap = ConnectorLinkProbe.Probe();
                Console.WriteLine($"[test-connector-link] {snap}");
                // Passes only with no error, every process running, and a healthy link.
                Shutdown(snap.Error == null && snap.AllRunning && snap.Healthy ? 0 : 3);
                return;
            }

            // Maintainer testing aid: exercises the Advanced-mode launch path
            // and reports whether both VIEW and GSPro are running afterwards.
            // Leaves both processes running.
            //   VelvaNor.Locker --test-launch-advanced
            if (e.Args.Any(a => string.Equals(a, "--test-launch-advanced", StringComparison.OrdinalIgnoreCase)))
            {
                AppConfig cfg = AppConfig.Load();
                Console.WriteLine($"[test-launch-advanced] cdpPort={cfg.UneekorCdpPort} gsPro={cfg.GsProExePath}");
                var sw = Stopwatch.StartNew();
                Task.Run(() => SessionAppLauncher.LaunchAdvancedForSession(cfg)).GetAwaiter().GetResult();
                bool gsproAfter = SessionAppLauncher.IsSessionAppRunning();
                bool viewAfter = SessionAppLauncher.IsViewRunning();
                Console.WriteLine($"[test-launch-advanced] finished in {sw.Elapsed.TotalSeconds:0.0}s — " +
                    $"VIEW running: {viewAfter}, GSPro running: {gsproAfter}");
                Shutdown(gsproAfter && viewAfter ? 0 : 3);
                return;
            }

            // initiallyOwned gives this process ownership only when it creates the mutex. Every
            // command-line mode above exits before this point, so those modes can run while a
            // locker instance is already up.
            _singleInstanceMutex = new Mutex(initiallyOwned: true, "VelvaNorLocker_Mutex", out bool isNewInstance);
            if (!isNewInstance)
            {
                // Launched again while already running: with "--relock", ask
                // the running instance to relock, then exit.
                if (e.Args.Any(a => string.Equals(a, "--relock", StringComparison.OrdinalIgnoreCase)))
                {
                    // OpenExisting throws if the running instance has not yet created the event.
                    // The signal is then dropped and this launch still exits.
                    try { using var ev = EventWaitHandle.OpenExisting(ShowEventName); ev.Set(); }
                    catch { }
                }

                // Exit code is 0 whether or not a relock was sent.
                Shutdown();
                return;
            }

            // The lock window opens only past the modes above, each of which exits without it: WPF
            // loads the StartupUri after OnStartup even when Shutdown was called. The URI names the
            // resource MainWindow's BAML is stored under.
            StartupUri = new Uri("/VelvaNor.Locker;component/src/mainwindow.xaml", UriKind.Relative);
            StartWakeListener();
            base.OnStartup(e);
        }

        // Listens for re-lock signals while running, then dispatches back to
        // the UI thread to ask the main window to relock.
        private void StartWakeListener()
        {
            // AutoReset, so each Set wakes one WaitOne. A Set with no waiter stays signalled until
            // the next wait consumes it. The event exists only from here on, so a relock sent
            // before this line is lost.
            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            var listener = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        _showEvent.WaitOne();
                        // The listener is not the UI thread, so the window must be reached through
                        // the dispatcher.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // MainWindow is null, or not this type, until the StartupUri window
                            // exists. In that case the relock is skipped.
                            try { (MainWindow as MainWindow)?.RelockRequested(); } catch { }
                        }));
                    }
                    catch { break; }
                }
            }) { IsBackground = true, Name = "VelvaNorWakeListener" };
            listener.Start();
        }

        private void RunRenderTest(string outPath)
        {
            var layout = new System.Windows.Controls.Grid
            {
                Width = 1280,
                Height = 800
            };
            // This is a dynamic reference, so a brush supplied after this line is still picked up
            // when rendering.
            layout.SetResourceReference(System.Windows.Controls.Panel.BackgroundProperty, "BackgroundBrush");

            var label = new System.Windows.Controls.TextBlock
            {
                Text = "ACCENT",
                FontSize = 96,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            label.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "AccentBrush");
            layout.Children.Add(label);

            // These are distinct pure colours, so the PNG shows whether background and accent were
            // applied.
            var config = new AppConfig
            {
                ThemeBackgroundColor = "#00FF00",
                ThemeSurfaceColor = "#00FF00",
                ThemeAccentColor = "#FF00FF"
            };
            ThemeManager.ApplyTheme(this, config);

            var size = new System.Windows.Size(1280, 800);
            // The grid is not hosted in a window, so measure and arrange must run by hand or it
            // renders empty.
            layout.Measure(size);
            layout.Arrange(new System.Windows.Rect(size));
            layout.UpdateLayout();

            // At 96 DPI, 1280×800 device-independent units map to exactly 1280×800 pixels.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(1280, 800, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(layout);

            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));

            using (var fs = System.IO.File.Create(outPath))
            {
                encoder.Save(fs);
            }
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            try
            {
                // A launch that found the mutex already existing never owned it, so ReleaseMutex
                // throws ApplicationException there. It is null for runs that exited before the
                // mutex was created.
                _singleInstanceMutex?.ReleaseMutex();
            }
            catch (ApplicationException) { }
            _singleInstanceMutex?.Dispose();
            _singleInstanceMutex = null;
            base.OnExit(e);
        }
    }
}
