/*
 * Renders kiosk screens to PNG files for previews, driven by command-line arguments. Run hands the
 * arguments to Parse, loads an optional config without writing it, then renders each requested
 * screen to its own output path. Window screens reuse one MainWindow that is created lazily, while
 * overlay screens get a throwaway support window or a time-warning toast placed on a backdrop.
 * Every path switches state, drains the dispatcher with Settle, runs layout at a fixed size and
 * passes the element to Save. Timed adds elapsed milliseconds to the shared Phases table, which is
 * written out only when timing is requested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VelvaNor.Common;

namespace VelvaNor.Locker;

/// <summary>
/// The kiosk UI preview. Renders screens to PNG files: a MainWindow (or the
/// support and time-warning overlays) laid out at the requested resolution
/// and rasterised off-screen.
/// </summary>
internal static class PreviewRenderer
{
    /// <summary>
    /// Used when --width or --height is not given.
    /// </summary>
    public const int DefaultWidth = 1920;
    public const int DefaultHeight = 1080;

    /// <summary>Screens backed by the one locker window. ShowPreviewScreen maps
    /// these names.</summary>
    public static readonly string[] WindowScreens =
    {
        "Splash", "MainMenu", "PinEntry", "VideoPlayer", "Instructions",
        "Idle", "Welcome", "SessionEnded", "Standby", "StandbyNeedsAssistance",
        "ActivationRequired", "MemberPhone", "MemberTime", "MemberTimeBooked",
    };

    /// <summary>Support-agent overlays, rendered as their own small windows.</summary>
    public static readonly string[] OverlayScreens =
    {
        "SupportPill", "SupportMenu", "SupportHelp",
        "TimeWarningFirst", "TimeWarningFinal",
    };

    /// <summary>
    /// Elapsed milliseconds summed per phase name over the whole run; it is static, so values build
    /// up across all screens.
    /// </summary>
    private static readonly Dictionary<string, long> Phases = new();

    /// <summary>--preview &lt;Screen|A,B|All&gt; &lt;out.png&gt; [--config p] [--width W --height H] [--timing]</summary>
    internal static Request Parse(string[] args)
    {
        // Needs --preview, a screen list and an output path before any options.
        if (args.Length < 3 || !string.Equals(args[0], "--preview", System.StringComparison.OrdinalIgnoreCase))
            throw new System.ArgumentException(
                "usage: --preview <Screen|A,B|All> <out.png> [--config <path>] [--width W --height H]");

        // The canonical screen list.
        var all = WindowScreens.Concat(OverlayScreens).ToArray();
        // Case-insensitive lookup that returns the canonical spelling, so "mainmenu" becomes
        // "MainMenu"; an unknown name throws and lists the known ones.
        string Canon(string s) =>
            all.FirstOrDefault(a => string.Equals(a, s, System.StringComparison.OrdinalIgnoreCase))
            ?? throw new System.ArgumentException("Unknown preview screen '" + s + "'. Known: " + string.Join(", ", all));

        // "All" gives window screens then overlays; otherwise "Idle, ,welcome" becomes [Idle,
        // Welcome], and duplicates are kept and rendered again.
        var screens = string.Equals(args[1], "All", System.StringComparison.OrdinalIgnoreCase)
            ? all
            : args[1].Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
                .Select(Canon).ToArray();
        // Reached for input such as ",", which splits to nothing.
        if (screens.Length == 0) throw new System.ArgumentException("No preview screen given");

        var outPattern = args[2];
        // Without {screen} every render would write the same file.
        if (screens.Length > 1 && !outPattern.Contains("{screen}", System.StringComparison.Ordinal))
            throw new System.ArgumentException("Several screens need an output path containing {screen}");

        string? configPath = null;
        int width = DefaultWidth, height = DefaultHeight;
        bool timing = false;
        // Options are matched case-insensitively, and a repeated option overwrites the earlier
        // value.
        for (var i = 3; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "--config": configPath = Val(ref i); break;
                case "--width":  width = ParseSize(Val(ref i), "--width", 320, 7680); break;
                case "--height": height = ParseSize(Val(ref i), "--height", 240, 4320); break;
                case "--timing": timing = true; break;
                default: throw new System.ArgumentException("Unknown preview option '" + args[i] + "'");
            }
        }

        // Advances i past the value it returns so the loop skips it; an option given as the last
        // argument throws.
        string Val(ref int i)
        {
            if (i + 1 >= args.Length) throw new System.ArgumentException(args[i] + " needs a value");
            return args[++i];
        }

        return new Request(screens, outPattern, configPath, width, height, timing);
    }

    private static int ParseSize(string v, string name, int min, int max)
    {
        // Parsed with the invariant culture, and both bounds are inclusive.
        if (!int.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n)
            || n < min || n > max)
            throw new System.ArgumentException($"{name} must be a whole number from {min} to {max} (got '{v}')");
        return n;
    }

    /// <summary>Entry point from App.OnStartup (--preview).
    /// Returns the process exit code: 0 rendered, 2 error (+ message file).</summary>
    public static int Run(string[] args)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Diagnostics live beside the first requested output. Set before Parse so
        // an argument error still leaves a .err.txt.
        var outBase = args.Length >= 3 ? args[2].Replace("{screen}", "preview") : "preview.png";
        // Before Parse the error file comes from raw args[2], with {screen} replaced by "preview",
        // or "preview.png" when fewer than three arguments were given.
        var errPath = outBase + ".err.txt";
        try
        {
            var req = Parse(args);
            var first = OutPath(req, req.Screens[0]);
            // After a successful Parse the error file moves beside the first screen's output, and
            // any old one is deleted so it isn't taken for a new failure.
            errPath = first + ".err.txt";
            TryDelete(errPath);
            // Process start -> now, measured.
            long startupMs;
            // Startup time runs from process start to now on the local clock.
            using (var self = System.Diagnostics.Process.GetCurrentProcess())
                startupMs = (long)(System.DateTime.Now - self.StartTime).TotalMilliseconds;
            var cfg = req.ConfigPath is null ? null : LoadConfigReadOnly(req.ConfigPath);
            App.PreviewConfig = cfg;
            App.PreviewScreen = req.Screens[0];
            var perScreenMs = new System.Collections.Generic.List<string>();
            // One window serves every window screen; it is created on first use.
            MainWindow? preview = null;
            foreach (var screen in req.Screens)
            {
                var screenSw = System.Diagnostics.Stopwatch.StartNew();
                App.PreviewScreen = screen;
                var path = OutPath(req, screen);
                if (OverlayScreens.Contains(screen))
                {
                    // The config comes from --config, then from the shared window if an earlier
                    // screen created it, then from LoadReadable with a 20-second argument.
                    var overlayCfg = cfg ?? preview?.CurrentConfig
                               ?? AppConfig.LoadReadable(TimeSpan.FromSeconds(20));
                    // The overlay resolves its palette from the active theme.
                    ThemeManager.ApplyTheme(Application.Current, overlayCfg);
                    // Overlays never create or touch the shared MainWindow.
                    RenderOverlay(screen, path, overlayCfg, req.Width, req.Height);
                }
                else
                {
                    // Created on the first window screen only, and its construction time is
                    // recorded under "window".
                    preview ??= Timed("window", () => CreateWindow(req));
                    RenderWindowScreen(preview, screen, path, req.Width, req.Height);
                }
                perScreenMs.Add($"{screen}={screenSw.ElapsedMilliseconds}");
            }
            // The shared window is closed once all screens are rendered.
            try { preview?.Close(); } catch { }
            if (req.Timing)
            {
                // The timing file sits beside the first screen's output, whatever the screen
                // order.
                var timingPath = OutPath(req, req.Screens[0]) + ".timing.txt";
                File.WriteAllText(timingPath,
                    $"startup_ms={startupMs} render_ms={sw.ElapsedMilliseconds} {string.Join(" ", perScreenMs)}\n" +
                    $"phases: {string.Join(" ", Phases.Select(p => $"{p.Key}={p.Value}"))}\n" +
                    $"window: {MainWindow.ConstructionProfile}\n");
            }
            return 0;
        }
        catch (System.Exception ex)
        {
            // A failure to write the error file is ignored, so the exit code is still 2.
            try { File.WriteAllText(errPath, ex.ToString()); } catch { }
            return 2;
        }
    }

    private static string OutPath(Request req, string screen) =>
        req.OutPattern.Replace("{screen}", screen);

    private static T Timed<T>(string phase, System.Func<T> f)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try { return f(); }
        finally { Phases[phase] = Phases.GetValueOrDefault(phase) + sw.ElapsedMilliseconds; }
    }

    /// <summary>
    /// Wraps an Action so it shares the generic overload's timing.
    /// </summary>
    private static void Timed(string phase, System.Action f) =>
        Timed(phase, () => { f(); return true; });

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>Read-only config load: never writes the operator's file.</summary>
    internal static AppConfig LoadConfigReadOnly(string path)
    {
        // Checked up front so a missing file gives a clear message naming the path.
        if (!File.Exists(path))
            throw new FileNotFoundException($"Preview config not found: {path}", path);
        // Properties are matched in camelCase, and the file is only read, never saved back.
        var c = System.Text.Json.JsonSerializer.Deserialize<AppConfig>(
            ConfigProtection.ReadJsonText(path),
            new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase });
        // JSON text "null" deserializes to null, which is rejected here.
        if (c is null) throw new InvalidDataException($"Preview config {path} is empty or not a JSON object");
        c.MigrateLegacyDarkTheme();
        return c;
    }

    /// <summary>
    /// Sized before it is used so the first layout already runs at the target resolution.
    /// </summary>
    private static MainWindow CreateWindow(Request req) => new()
    {
        // A plain, non-topmost, non-activated window sized up-front so the
        // initial layout is already at the target resolution.
        WindowState = WindowState.Normal,
        WindowStyle = WindowStyle.None,
        Topmost = false,
        ShowInTaskbar = false,
        ShowActivated = false,
        Width = req.Width,
        Height = req.Height,
        Left = 0, Top = 0,
    };

    private static void RenderWindowScreen(MainWindow win, string screen, string outPath, int width, int height)
    {
        // Switch the shared window to the requested screen.
        Timed("state", () => { win.ShowPreviewScreen(screen); win.UpdateChrome(); });

        var root = win.MainGrid;
        // Settling first lets the work queued by the screen switch run before layout is measured.
        Timed("settle", () => Settle(root.Dispatcher));
        // Layout is run directly at the exact pixel size so the output matches the requested
        // resolution.
        Timed("layout", () =>
        {
            root.Measure(new Size(width, height));
            root.Arrange(new Rect(0, 0, width, height));
            root.UpdateLayout();
        });

        Save(root, width, height, outPath);
    }

    private static void RenderOverlay(string screen, string outPath, AppConfig cfg, int frameWidth, int frameHeight)
    {
        // Time-warning screens are drawn on a full-size backdrop rather than measured to their own
        // size.
        if (screen.StartsWith("TimeWarning", System.StringComparison.OrdinalIgnoreCase))
        {
            RenderTimeWarning(screen, outPath, cfg, frameWidth, frameHeight);
            return;
        }

        // The overlay window is never shown; its content is laid out and
        // rasterised directly.
        var win = new SupportOverlayWindow(cfg) { ShowActivated = false };
        // Any other overlay name, that is SupportPill, gets the pill view.
        if (screen.Equals("SupportMenu", System.StringComparison.OrdinalIgnoreCase)) win.PreviewMenu();
        else if (screen.Equals("SupportHelp", System.StringComparison.OrdinalIgnoreCase)) win.PreviewHelp();
        else win.PreviewPill();

        try
        {
            var content = (FrameworkElement)win.Content;
            Settle(content.Dispatcher);
            // Size the content to what it wants (infinite available space).
            content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Rounding up avoids clipping, so a desired width of 212.4 gives a 213-pixel image.
            var w = (int)System.Math.Ceiling(content.DesiredSize.Width);
            var h = (int)System.Math.Ceiling(content.DesiredSize.Height);
            // A zero size means nothing was laid out, so this throws with the measured size
            // instead of saving.
            if (w <= 0 || h <= 0)
                throw new System.InvalidOperationException($"Overlay '{screen}' not laid out ({w}x{h})");
            content.Arrange(new Rect(0, 0, w, h));
            content.UpdateLayout();
            Save(content, w, h, outPath);
        }
        finally
        {
            // The overlay window is closed even when rendering throws.
            win.Close();
        }
    }

    private static void RenderTimeWarning(string screen, string outPath, AppConfig cfg, int width, int height)
    {
        // Same toast the member sees, placed over a backdrop at the configured
        // position inside a full-size frame.
        var win = new MemberTimeWarningWindow { ShowActivated = false };
        try
        {
            // Final previews a 95-second countdown and First a 10-minute warning.
            if (screen.EndsWith("Final", System.StringComparison.OrdinalIgnoreCase))
                win.PreviewFinal(System.TimeSpan.FromSeconds(95), cfg);
            else
                win.PreviewFirst(System.TimeSpan.FromMinutes(10), cfg);

            // Move the pill into our own canvas, anchored at the configured position.
            var pill = win.PillElement;
            // A WPF element can have only one parent, so the pill must leave the toast before it
            // can go into the canvas.
            win.Content = null;                       // pill detaches from the toast window
            var canvas = new System.Windows.Controls.Grid { Width = width, Height = height };
            canvas.Background = new LinearGradientBrush(
                System.Windows.Media.Color.FromRgb(35, 51, 43),
                System.Windows.Media.Color.FromRgb(16, 24, 20), 90);

            // Left and right names align to those edges, and every other name is centred, so
            // "TopCenter" gives Center horizontally and Top vertically.
            pill.HorizontalAlignment = win.PositionName switch {
                "TopLeft" or "BottomLeft" => HorizontalAlignment.Left,
                "TopRight" or "BottomRight" => HorizontalAlignment.Right,
                _ => HorizontalAlignment.Center };
            pill.VerticalAlignment = win.PositionName switch {
                "TopLeft" or "TopCenter" or "TopRight" => VerticalAlignment.Top,
                "BottomLeft" or "BottomCenter" or "BottomRight" => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Center };
            var margin = pill.Margin;
            // Adds 24 on every side, the same inset PositionOnScreen uses for the live toast.
            pill.Margin = new Thickness(margin.Left + 24, margin.Top + 24, margin.Right + 24, margin.Bottom + 24);
            canvas.Children.Add(pill);

            // Lets the pill's queued work run before the canvas is laid out at full frame size.
            Settle(canvas.Dispatcher);
            canvas.Measure(new Size(width, height));
            canvas.Arrange(new Rect(0, 0, width, height));
            canvas.UpdateLayout();

            Save(canvas, width, height, outPath);
        }
        finally
        {
            win.Close();
        }
    }

    private static void Save(FrameworkElement el, int w, int h, string outPath)
    {
        // Rasterise (layout was already driven by the caller). Pbgra32 keeps
        // the alpha channel.
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        // Rendering at 96 DPI makes one layout unit one pixel, so the bitmap matches w by h.
        Timed("raster", () => rtb.Render(el));

        Timed("png", () =>
        {
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(rtb));
            // Creates the output folder if needed, using the full path so a bare file name still
            // resolves to a folder.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
            // Write to a temp file, then move it into place.
            var tmp = outPath + ".tmp";
            // Writing to a temporary file first means a failed write never leaves a partial PNG
            // under the final name.
            using (var fs = File.Create(tmp)) png.Save(fs);
            File.Move(tmp, outPath, overwrite: true);
        });
    }

    /// <summary>Pump the dispatcher until everything queued so far has run so
    /// the render reflects the quiescent window.</summary>
    private static void Settle(Dispatcher d)
    {
        var frame = new DispatcherFrame();
        // ContextIdle ranks below layout and render, so this callback runs only after the work
        // queued ahead of it, and PushFrame returns when it ends the frame.
        d.BeginInvoke(DispatcherPriority.ContextIdle,
            new System.Action(() => frame.Continue = false));
        Dispatcher.PushFrame(frame);
    }

    /// <summary>One preview run's request.</summary>
    internal sealed record Request(
        IReadOnlyList<string> Screens,
        string OutPattern,
        string? ConfigPath,
        int Width,
        int Height,
        bool Timing = false);
}
