using System;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VelvaNor.Common;

namespace VelvaNor.Locker;

/// <summary>
/// QA-only: renders a lock screen into a 1920x1080 PNG file, so a preview screen
/// can be captured + golden-compared.
/// </summary>
internal static class PreviewRenderer
{
    public const int Width = 1920;
    public const int Height = 1080;

    /// <summary>
    /// Opens a virtual-1080p lock window, selects the requested preview screen, lays it out,
    /// then renders exactly that one window to PNG. Returns 0 on success.
    /// </summary>
    public static int Run(string screen, string outPath)
    {
        try
        {
            // Fixed 1920x1080 at the origin, with no activation or taskbar entry, so every capture
            // has the same size and leaves focus alone.
            var win = new MainWindow
            {
                WindowState = System.Windows.WindowState.Normal,
                WindowStyle = System.Windows.WindowStyle.None,
                Topmost = false,
                ShowInTaskbar = false,
                ShowActivated = false,
                Width = Width,
                Height = Height,
                Left = 0,
                Top = 0,
            };
            win.Show();
            // Let the window finish loading before switching screens, and again after, so the new
            // screen has built its content.
            Pump(win.Dispatcher);
            win.ShowPreviewScreen(screen);
            Pump(win.Dispatcher);
            var grid = win.MainGrid;
            // An explicit measure and arrange at the target size makes the snapshot independent of
            // the real monitor size.
            grid.Measure(new System.Windows.Size(Width, Height));
            grid.Arrange(new System.Windows.Rect(0, 0, Width, Height));
            grid.UpdateLayout();
            // 96 DPI keeps one device-independent unit per pixel, so the PNG is exactly 1920x1080.
            var rtb = new RenderTargetBitmap(Width, Height, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(grid);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rtb));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
            // File.Create overwrites an earlier capture at the same path.
            using (var fs = File.Create(outPath)) encoder.Save(fs);
            win.Close();
            return 0;
        }
        catch (Exception ex)
        {
            // Failures leave the exception text beside the intended output and return 2, so a
            // caller can tell them from success, which returns 0.
            try { File.WriteAllText(outPath + ".err.txt", ex.ToString()); } catch { }
            return 2;
        }
    }

    private static void Pump(Dispatcher d)
    {
        // Pump the dispatcher so pending layout and loaded work runs before
        // RenderTargetBitmap.Render snapshots the grid.
        for (var i = 0; i < 4; i++)
        {
            var frame = new DispatcherFrame();
            d.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
                new Action(() => frame.Continue = false));
            // Blocks until the dispatcher reaches ContextIdle, meaning all higher-priority layout
            // and render work has run.
            Dispatcher.PushFrame(frame);
            // Four rounds with a pause give deferred and animated work time to settle.
            Thread.Sleep(200);
        }
    }
}
