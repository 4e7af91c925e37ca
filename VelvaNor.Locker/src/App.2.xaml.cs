using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VelvaNor.Common;

namespace VelvaNor.Locker;

public partial class App : Application
{
    private static Mutex? _singleInstanceMutex;

    private const string ShowEventName = "VelvaNorLocker_ShowEvent";
    private EventWaitHandle? _showEvent;

    /// <summary>
    /// Non-null when the locker was started with <c>--preview &lt;screenId&gt; &lt;path&gt;</c>. Used for
    /// capturing a screen's state as a PNG for design review without a sim session.
    /// </summary>
    public static string? PreviewScreen { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Hidden design-review probe: render the themed accent text and save a PNG, then exit.
        if (e.Args.Length >= 2 && e.Args[0] == "--render-test")
        {
            // Failures are written beside the output path as a text file because this mode has no
            // window or console to report them.
            try { RunRenderTest(e.Args[1]); }
            catch (Exception ex) { try { File.WriteAllText(e.Args[1] + ".err.txt", ex.ToString()); } catch { } }
            Shutdown();
            return;
        }

        // `--preview <screenId> <path>`: render one screen's state to a PNG, then exit, with the
        // renderer's result as the exit code.
        if (e.Args.Length >= 3 && string.Equals(e.Args[0], "--preview", StringComparison.OrdinalIgnoreCase))
        {
            PreviewScreen = e.Args[1];
            // The renderer's return value becomes the process exit code, so callers can check
            // success without reading the PNG.
            Shutdown(PreviewRenderer.Run(e.Args[1], e.Args[2]));
            return;
        }

        // Hidden probe: exercise SessionAppLauncher.LaunchForSession outside the lock and report
        // whether the simulator actually shows up.
        if (e.Args.Any(a => string.Equals(a, "--test-launch", StringComparison.OrdinalIgnoreCase)))
        {
            var cfg = AppConfig.Load();
            Console.WriteLine($"[test-launch] mode={cfg.SessionLaunchMode} cdpPort={cfg.UneekorCdpPort}");
            var sw = Stopwatch.StartNew();
            // Task.Run moves the launch off the UI thread before blocking on it, so awaits inside
            // the launcher cannot deadlock on the dispatcher.
            Task.Run(() => SessionAppLauncher.LaunchForSession(cfg)).GetAwaiter().GetResult();
            var running = SessionAppLauncher.IsSessionAppRunning();
            Console.WriteLine($"[test-launch] finished in {sw.Elapsed.TotalSeconds:0.0}s — simulator running: {running}");
            // Exit code 3 means the simulator was not running after the launch; 0 means it was.
            Shutdown(running ? 0 : 3);
            return;
        }

        // Same probe, but for the two-app flow: the simulator *and* VIEW together via
        // SessionAppLauncher.LaunchAdvancedForSession. Reports whether both are running.
        if (e.Args.Any(a => string.Equals(a, "--test-launch-advanced", StringComparison.OrdinalIgnoreCase)))
        {
            var cfg = AppConfig.Load();
            Console.WriteLine($"[test-launch-advanced] cdpPort={cfg.UneekorCdpPort} gsPro={cfg.GsProExePath}");
            var sw = Stopwatch.StartNew();
            Task.Run(() => SessionAppLauncher.LaunchAdvancedForSession(cfg)).GetAwaiter().GetResult();
            var gsPro = SessionAppLauncher.IsSessionAppRunning();
            var view = SessionAppLauncher.IsViewRunning();
            Console.WriteLine($"[test-launch-advanced] finished in {sw.Elapsed.TotalSeconds:0.0}s — " +
                              $"VIEW running: {view}, GSPro running: {gsPro}");
            // Succeeds only when both apps are running; either one missing yields exit code 3.
            Shutdown((gsPro && view) ? 0 : 3);
            return;
        }

        // The named mutex is held for the process lifetime; a second launch sees createdNew false
        // and exits, so only one instance ever owns the wake listener and the show event.
        _singleInstanceMutex = new Mutex(true, @"VelvaNorLocker_Mutex", out bool createdNew);

        if (!createdNew)
        {
            // Another instance already exists, so this one bails. When run with `--relock`, the
            // existing instance is signalled first so that it locks the screen again.
            if (e.Args.Any(a => string.Equals(a, "--relock", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    // If the running instance has not created the event yet, OpenExisting throws
                    // and the relock request is silently dropped.
                    using var ev = EventWaitHandle.OpenExisting(ShowEventName);
                    ev.Set();
                }
                catch { }
            }
            Shutdown();
            return;
        }

        StartWakeListener();
        base.OnStartup(e);
    }

    private void StartWakeListener()
    {
        // Created only by the instance that won the mutex, so OpenExisting in a relaunch finds
        // this handle; AutoReset means each Set wakes the listener once per relock request.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // Runs on a background thread so the wait never blocks the UI; the relock
                    // itself is marshalled to the dispatcher because MainWindow can only be
                    // touched on the UI thread.
                    _showEvent!.WaitOne();
                    Dispatcher.BeginInvoke(() =>
                    {
                        try { (MainWindow as MainWindow)?.RelockRequested(); } catch { }
                    });
                }
                catch { break; }
            }
        })
        { IsBackground = true, Name = "VelvaNorWakeListener" }.Start();
    }

    /// <summary>
    /// Builds an accent <see cref="TextBlock"/> on a themed background, applies a deliberately-wrong
    /// hex theme, renders the tree to a PNG, and writes <paramref name="outPath"/> — the artifact the
    /// design review inspects.
    /// </summary>
    private void RunRenderTest(string outPath)
    {
        // A wrapper Grid that fills the render target with BackgroundBrush, resolved via
        // SetResourceReference.
        var bg = new Grid { Width = 1280, Height = 800 };
        bg.SetResourceReference(Panel.BackgroundProperty, "BackgroundBrush");

        var accentText = new TextBlock { Text = "ACCENT", FontSize = 96, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        accentText.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        bg.Children.Add(accentText);

        // Deliberately-wrong hex theme, to check that the tokens re-theme the rendered controls.
        var cfg = new AppConfig { ThemeBackgroundColor = "#00FF00", ThemeSurfaceColor = "#00FF00", ThemeAccentColor = "#FF00FF" };
        // Applying the theme after the resource references are set lets the tokens re-resolve, so
        // the PNG shows the wrong hex colors only if re-theming works.
        ThemeManager.ApplyTheme(this, cfg);

        var size = new Size(1280, 800);
        // Elements never added to a window have no layout pass, so measure and arrange are forced
        // before rendering or the bitmap comes out empty.
        bg.Measure(size);
        bg.Arrange(new Rect(size));
        bg.UpdateLayout();

        var rtb = new RenderTargetBitmap(1280, 800, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(bg);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using var fs = File.Create(outPath);
        enc.Save(fs);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // Only the first instance calls ReleaseMutex successfully; OnExit runs on the UI
            // thread, which is the thread that acquired the mutex in OnStartup.
            _singleInstanceMutex?.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // We don't hold the mutex (we were the instance that bailed out early), so ReleaseMutex
            // throws. Nothing to release — just fall through to the normal dispose below.
        }
        _singleInstanceMutex?.Dispose();
        _singleInstanceMutex = null;
        base.OnExit(e);
    }
}
