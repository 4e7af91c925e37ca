/*
 * Shows a small click-through toast with the time left in a member session, kept on top without
 * ever taking focus. ShowFirst and ShowFinal store the config, the session end, the countdown mode
 * and an optional auto-hide deadline, then Present shows the window and starts a one-second timer.
 * Each tick calls Refresh, which hides the toast once the deadline has passed and otherwise
 * rewrites the text from the remaining time. The Preview methods set the same state but only
 * render once, with no timer, and UpdateEnd moves the end time while the toast is up. Any change
 * in size re-places the window at the configured screen corner or edge.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using VelvaNor.Common;

namespace VelvaNor.Locker;

/// <summary>
/// The small member-session time warning toast. Click-through
/// (WS_EX_TRANSPARENT) and never activated or shown on the taskbar
/// (WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW), so it never takes focus.
/// </summary>
public partial class MemberTimeWarningWindow : Window
{
    /// <summary>
    /// Runs only between Present and HideWarning, and each tick re-renders the text and checks the
    /// auto-hide deadline.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Session end in UTC; Refresh takes the time left as this minus UtcNow.
    /// </summary>
    private DateTime _endUtc;
    /// <summary>
    /// True selects the final text and the seconds countdown format in FormatMessage.
    /// </summary>
    private bool _countdown;
    /// <summary>
    /// Null until the first ApplyLook, so Refresh and PositionOnScreen pass null-conditional values
    /// before then.
    /// </summary>
    private AppConfig? _cfg;
    /// <summary>
    /// MaxValue means the toast stays up until HideWarning is called.
    /// </summary>
    private DateTime _hideAtUtc = DateTime.MaxValue;

    /// <summary>
    /// Index of the extended window style for GetWindowLong and SetWindowLong.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolWindow = 0x80;
    private const int WsExNoActivate = 0x08000000;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    public MemberTimeWarningWindow()
    {
        InitializeComponent();
        _tick.Tick += (_, _) => Refresh();
        // The extended style can only be changed once the native handle exists, which
        // SourceInitialized provides; OR-ing keeps the existing bits, and a failure is swallowed
        // so the toast still shows without these flags.
        SourceInitialized += (_, _) =>
        {
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                var style = GetWindowLong(hwnd, GwlExStyle);
                // TRANSPARENT: clicks pass through; NOACTIVATE+TOOLWINDOW: never
                // steals focus or appears on the taskbar.
                SetWindowLong(hwnd, GwlExStyle, style | WsExNoActivate | WsExTransparent | WsExToolWindow);
            }
            catch { }
        };
        // Re-place at the configured position whenever its size changes (it varies with the text).
        SizeChanged += (_, _) => PositionOnScreen();
    }

    /// <summary>First toast at the first threshold. Hides itself after
    /// WarningFirstSeconds when that is set.</summary>
    public void ShowFirst(DateTime endUtc, AppConfig cfg)
    {
        ApplyLook(cfg);
        _endUtc = endUtc; _countdown = false;
        // With WarningFirstSeconds = 15 the toast hides itself 15 s after this call; a value of
        // zero or less keeps it up.
        _hideAtUtc = cfg.WarningFirstSeconds > 0 ? DateTime.UtcNow.AddSeconds(cfg.WarningFirstSeconds) : DateTime.MaxValue;
        Present();
    }

    /// <summary>Final toast: seconds countdown at the last threshold. Hides
    /// itself after WarningFinalSeconds when that is set.</summary>
    public void ShowFinal(DateTime endUtc, AppConfig cfg)
    {
        ApplyLook(cfg);
        _endUtc = endUtc; _countdown = true;
        _hideAtUtc = cfg.WarningFinalSeconds > 0 ? DateTime.UtcNow.AddSeconds(cfg.WarningFinalSeconds) : DateTime.MaxValue;
        Present();
    }

    /// <summary>Preview helper: render the first toast without auto-hiding it.</summary>
    internal void PreviewFirst(TimeSpan left, AppConfig cfg)
    {
        ApplyLook(cfg);
        // The end is derived from the given span, and since nothing is shown and no timer starts,
        // the text is rendered once and stays fixed.
        _endUtc = DateTime.UtcNow + left; _countdown = false; _hideAtUtc = DateTime.MaxValue;
        Refresh();
    }

    /// <summary>Preview helper: render the seconds countdown without auto-hiding it.</summary>
    internal void PreviewFinal(TimeSpan left, AppConfig cfg)
    {
        ApplyLook(cfg);
        _endUtc = DateTime.UtcNow + left; _countdown = true; _hideAtUtc = DateTime.MaxValue;
        Refresh();
    }

    /// <summary>
    /// Lets the preview renderer align the pill the same way the live toast is placed.
    /// </summary>
    internal string PositionName => SessionWarningPolicy.NormalizePosition(_cfg?.WarningPosition);
    /// <summary>
    /// Exposes the pill so the preview renderer can move it into another visual tree.
    /// </summary>
    internal FrameworkElement PillElement => Pill;

    private void ApplyLook(AppConfig cfg)
    {
        _cfg = cfg;
        // A LayoutTransform also changes the measured size, so scaling raises SizeChanged and
        // re-places the window.
        var scale = SessionWarningPolicy.ScaleFor(cfg.WarningSize);
        Pill.LayoutTransform = new System.Windows.Media.ScaleTransform(scale, scale);
        // Custom colours apply only when both strings parse; otherwise every part falls back to
        // the theme brushes.
        if (cfg.WarningColorMode == "Custom"
            && TryColour(cfg.WarningCustomBackground, out var back)
            && TryColour(cfg.WarningCustomText, out var fore))
        {
            var backBrush = new System.Windows.Media.SolidColorBrush(back);
            // The one frozen foreground brush is shared by the text, badge fill and icon stroke.
            backBrush.Freeze();
            var foreBrush = new System.Windows.Media.SolidColorBrush(fore);
            foreBrush.Freeze();
            Pill.Background = backBrush;
            WarningText.Foreground = foreBrush;
            BadgeFill.Fill = foreBrush;
            BadgeIcon.Stroke = foreBrush;
        }
        else
        {
            // Resource references follow the active theme rather than copying a brush once.
            Pill.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "PrimaryBrush");
            WarningText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "OnPrimaryBrush");
            BadgeFill.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "OnPrimaryBrush");
            BadgeIcon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "OnPrimaryBrush");
        }
        // Only needed while the toast is showing; when hidden, Present renders the new look before
        // Show.
        if (IsVisible)
        {
            UpdateLayout();
            Refresh();
            PositionOnScreen();
        }
    }

    private static bool TryColour(string? hex, out System.Windows.Media.Color colour)
    {
        colour = default;
        // The format check runs first, and a string that passes but still fails to convert also
        // returns false.
        if (!ConfigValidation.IsHexColour(hex)) return false;
        try
        {
            colour = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex!.Trim());
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The booked time changed (extension mid-window): recompute.</summary>
    public void UpdateEnd(DateTime endUtc)
    {
        _endUtc = endUtc;
        // A hidden toast is left alone because Present refreshes before it shows again.
        if (IsVisible) Refresh();
    }

    public void HideWarning()
    {
        // The timer stops before hiding so no later tick can call Refresh again.
        _tick.Stop();
        if (IsVisible) Hide();
    }

    private void Present()
    {
        Refresh();
        if (!IsVisible) Show();
        // Turning Topmost off and back on re-applies the topmost setting on every Present,
        // including when the toast is already visible.
        Topmost = false;
        Topmost = true;
        _tick.Start();
    }

    private void Refresh()
    {
        // The deadline is checked before the text, so an expired toast hides and is not updated.
        if (DateTime.UtcNow >= _hideAtUtc)
        {
            HideWarning();
            return;
        }
        var left = _endUtc - DateTime.UtcNow;
        // A session that has already ended shows zero rather than a negative time.
        if (left < TimeSpan.Zero) left = TimeSpan.Zero;
        WarningText.Text = SessionWarningPolicy.FormatMessage(
            _countdown ? _cfg?.WarningFinalText : _cfg?.WarningFirstText,
            left,
            _countdown);
    }

    /// <summary>Configured position, 24px in from the working area.</summary>
    private void PositionOnScreen()
    {
        // Uses the work area and the toast's actual rendered size, so it gives the right place
        // only after layout, which is why SizeChanged triggers it.
        var area = SystemParameters.WorkArea;
        var (left, top) = SessionWarningPolicy.Place(_cfg?.WarningPosition,
            area.Left, area.Top, area.Width, area.Height,
            ActualWidth, ActualHeight, margin: 24);
        Left = left;
        Top = top;
    }
}
