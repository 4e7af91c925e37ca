/*
 * Shows a session-end warning toast near the top center of the work area; it never takes focus and
 * lets clicks pass through. ShowFirst and ShowFinal set the end time, the display mode and an
 * auto-hide deadline, then Present shows the window and starts a one-second timer whose ticks call
 * Refresh. Refresh rebuilds the text from the time left and hides the window once the deadline
 * passes.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using VelvaNor.Common;
using Point = System.Windows.Point;

namespace VelvaNor.Locker;

/// <summary>
/// Member-time countdown toast: a click-through, non-activating top-center toast.
/// <see cref="ShowFirst"/> counts down for 20s from show;
/// <see cref="ShowFinal"/> is the always-on final-minute countdown.
/// </summary>
public partial class MemberTimeWarningWindow : Window
{
    private static readonly TimeSpan FirstWarningShownFor = TimeSpan.FromSeconds(20);

    private DateTime _endUtc;
    private bool _countdown;

    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolWindow = 0x80;
    private const int WsExNoActivate = 0x08000000;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    private readonly System.Windows.Threading.DispatcherTimer _tick = new()
    {
        Interval = TimeSpan.FromSeconds(1),
    };

    /// <summary>
    /// DateTime.MaxValue means no auto-hide deadline; Refresh checks UtcNow against this on every
    /// tick.
    /// </summary>
    private DateTime _hideAtUtc = DateTime.MaxValue;

    public MemberTimeWarningWindow()
    {
        InitializeComponent();
        _tick.Tick += (_, _) => Refresh();
        SourceInitialized += (_, _) =>
        {
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                var style = GetWindowLong(hwnd, GwlExStyle);
                // Keeps the existing extended style bits and adds no-activate, click-through and
                // tool-window.
                _ = SetWindowLong(hwnd, GwlExStyle, style | WsExNoActivate | WsExTransparent | WsExToolWindow);
            }
            catch
            {
                /* style set best-effort; harmless if it fails */
            }
        };
        SizeChanged += (_, _) => PositionOnScreen();
    }

    public void ShowFirst(DateTime endUtc)
    {
        _endUtc = endUtc;
        _countdown = false;
        // The 20 seconds count from this call, not from the session end time.
        _hideAtUtc = DateTime.UtcNow + FirstWarningShownFor;
        Present();
    }

    public void ShowFinal(DateTime endUtc)
    {
        _endUtc = endUtc;
        _countdown = true;
        _hideAtUtc = DateTime.MaxValue;
        Present();
    }

    public void UpdateEnd(DateTime endUtc)
    {
        _endUtc = endUtc;
        if (IsVisible)
        {
            Refresh();
        }
    }

    public void HideWarning()
    {
        _tick.Stop();
        if (IsVisible)
        {
            Hide();
        }
    }

    private void Present()
    {
        // Refresh runs before Show, so the first visible frame already has current text.
        Refresh();
        if (!IsVisible)
        {
            Show();
        }
        // Setting Topmost to false and then true makes a real change each time, so the window is
        // raised again even if it was already topmost.
        Topmost = false;
        Topmost = true;
        _tick.Start();
    }

    private void Refresh()
    {
        if (DateTime.UtcNow >= _hideAtUtc)
        {
            HideWarning();
            return;
        }
        var remaining = _endUtc - DateTime.UtcNow;
        // Past the end time the text shows zero instead of a negative time.
        if (remaining < TimeSpan.Zero)
        {
            remaining = TimeSpan.Zero;
        }
        // With 90.4s left, countdown mode shows "1:30"; the first warning passes Ceiling(1.51) = 2
        // minutes to FormatDuration.
        WarningText.Text = _countdown
            ? $"Your session ends in {(int)remaining.TotalMinutes}:{remaining.Seconds:D2}"
            : "Your session ends in " + MemberSessionPolicy.FormatDuration((int)Math.Ceiling(remaining.TotalMinutes));
    }

    private void PositionOnScreen()
    {
        var area = SystemParameters.WorkArea;
        // Uses ActualWidth, which is why SizeChanged calls this again.
        Left = area.Left + ((area.Width - ActualWidth) / 2d);
        Top = area.Top + 24;
    }

}
