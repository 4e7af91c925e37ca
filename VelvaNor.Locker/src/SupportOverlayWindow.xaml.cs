using System;
using System.Collections.Generic;
using static System.Math;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using VelvaNor.Common;
using Point = System.Windows.Point;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace VelvaNor.Locker;

/// <summary>
/// The customer's always-available way to get help. A floating pill that expands to the
/// admin-chosen support actions and the help info. It runs its own actions, so it does
/// not depend on anything else being reachable.
/// </summary>
public partial class SupportOverlayWindow : Window
{
    private VelvaNor.Common.AppConfig _config;
    /// <summary>
    /// Set while an action runs in the background; it blocks the pill and further menu clicks so
    /// only one action runs at a time.
    /// </summary>
    private bool _busy;
    /// <summary>The entry whose question is on the panel, waiting for PanelConfirm.</summary>
    private SupportMenuItem? _pending;

    private const int GwlExStyle = -20;
    private const int WsExNoActivate = 0x08000000;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    public SupportOverlayWindow(VelvaNor.Common.AppConfig config)
    {
        InitializeComponent();
        _config = config;
        ApplyConfig(config);
        // Positioning needs the real size, which exists only after load.
        Loaded += (_, _) => PositionOnScreen();
        // The floating pill must NOT take keyboard focus: style it WS_EX_NOACTIVATE so
        // a click never moves focus away from the window that holds it.
        SourceInitialized += (_, _) =>
        {
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                var style = GetWindowLong(hwnd, GwlExStyle);
                _ = SetWindowLong(hwnd, GwlExStyle, style | WsExNoActivate);
            }
            catch
            {
                /* style set best-effort; harmless if it fails */
            }
        };
    }

    /// <summary>Re-reads the config and applies label / size / opacity / position.</summary>
    public void ApplyConfig(VelvaNor.Common.AppConfig config)
    {
        _config = config;
        PillText.Text = string.IsNullOrWhiteSpace(config.SupportButtonLabel) ? "Need help?" : config.SupportButtonLabel;
        // Any value other than Small or Large, including null, gets the medium size.
        PillText.FontSize = config.SupportButtonSize switch
        {
            "Small" => 16,
            "Large" => 26,
            _ => 20,
        };
        Opacity = IdleOpacity;
        BuildMenu();
        BuildHelpStrip();
        PositionOnScreen();
    }

    /// <summary>
    /// The help strip (title, body text and phone line). When there is neither body
    /// text nor a phone number the whole strip collapses and adds no height.
    /// </summary>
    private void BuildHelpStrip()
    {
        var title = _config.SupportHelpTitle ?? "";
        var body = _config.SupportHelpBody ?? "";
        var phone = string.IsNullOrWhiteSpace(_config.SupportHelpPhone) ? "" : "Call or text " + _config.SupportHelpPhone;
        var hasTitle = title.Length > 0;
        var hasBody = body.Length > 0;
        var hasPhone = phone.Length > 0;
        HelpStripTitle.Text = title;
        HelpStripBody.Text = body;
        HelpStripPhone.Text = phone;
        HelpStripTitle.Visibility = hasTitle ? Visibility.Visible : Visibility.Collapsed;
        HelpStripBody.Visibility = hasBody ? Visibility.Visible : Visibility.Collapsed;
        HelpStripPhone.Visibility = hasPhone ? Visibility.Visible : Visibility.Collapsed;
        // A title alone does not keep the strip visible; only body text or a phone number does.
        HelpStrip.Visibility = hasBody || hasPhone ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The translucent-at-idle opacity, clamped so a bad config can't hide it.</summary>
    private double IdleOpacity => Clamp(_config.SupportButtonIdleOpacity, 0.2, 1.0);

    private void BuildMenu()
    {
        // Cleared first so applying the config again replaces the buttons and never adds a second
        // copy.
        MenuItems.Children.Clear();
        foreach (var item in SupportActionCatalog.EffectiveItems(_config))
        {
            var button = new Button
            {
                Content = item.Label,
                Tag = item,
                Style = TryFindResource("TouchButtonStyle") as Style,
                MinWidth = 0,
                MinHeight = 64,
                Padding = new Thickness(20, 14, 20, 14),
                Margin = new Thickness(4, 6, 4, 6),
                FontSize = 20,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            button.Click += MenuItem_Click;
            MenuItems.Children.Add(button);
        }
    }

    private void PositionOnScreen()
    {
        var area = SystemParameters.WorkArea;
        // Lay out first so the actual size of the overlay is current.
        UpdateLayout();
        // Before the first layout the size is still zero, so a default size places the pill until
        // the real size is known.
        var w = ActualWidth > 0 ? ActualWidth : 260;
        var h = ActualHeight > 0 ? ActualHeight : 72;
        var centerLeft = area.Left + ((area.Width - w) / 2d);
        switch (_config.SupportButtonPosition)
        {
            case "TopCenter":
                Left = centerLeft;
                Top = area.Top + 24;
                break;
            case "BottomCenter":
                Left = centerLeft;
                Top = area.Bottom - h - 24;
                break;
            case "TopLeft":
                Left = area.Left + 24;
                Top = area.Top + 24;
                break;
            case "TopRight":
                Left = area.Right - w - 24;
                Top = area.Top + 24;
                break;
            case "BottomLeft":
                Left = area.Left + 24;
                Top = area.Bottom - h - 24;
                break;
            // Any unknown or empty position falls back to the bottom-right corner.
            default: // BottomRight
                Left = area.Right - w - 24;
                Top = area.Bottom - h - 24;
                break;
        }
    }

    /// <summary>Shows the pill (if enabled). No-op when <c>SupportButtonEnabled</c> is
    /// off or no item could ever render.</summary>
    public void ShowOverlay()
    {
        if (!_config.SupportButtonEnabled)
        {
            return;
        }
        // With no items the pill would open an empty menu, so it is never shown.
        if (SupportActionCatalog.EffectiveItems(_config).Count == 0)
        {
            return; // nothing could ever render — no permanent empty pill
        }
        ShowCollapsed();
        Show();
        // Positioned again after Show because the size is only reliable once the window is
        // visible.
        PositionOnScreen();
    }

    /// <summary>Hides the pill and closes the menu.</summary>
    public void HideOverlay()
    {
        ShowCollapsed();
        Hide();
    }

    private void ShowCollapsed()
    {
        // Reset to the collapsed pill so the next time it appears it never opens
        // already-expanded.
        PillRoot.Visibility = Visibility.Visible;
        MenuRoot.Visibility = Visibility.Collapsed;
        PanelRoot.Visibility = Visibility.Collapsed;
        _pending = null;
        Opacity = IdleOpacity;
        UpdatePillForBusy();
        PositionOnScreen();
    }

    /// <summary>Preview helper: the collapsed pill, without Show.</summary>
    internal void PreviewPill() => ShowCollapsed();

    /// <summary>Preview helper: the open menu at full opacity, as a tap on the pill leaves it.</summary>
    internal void PreviewMenu()
    {
        ShowCollapsed();
        Opacity = 1.0;
        PillRoot.Visibility = Visibility.Collapsed;
        MenuRoot.Visibility = Visibility.Visible;
    }

    /// <summary>Preview helper: the help panel with the pill hidden, as Show Help leaves it.</summary>
    internal void PreviewHelp()
    {
        ShowCollapsed();
        Opacity = 1.0;
        PillRoot.Visibility = Visibility.Collapsed;
        ShowHelpPanel();
    }

    // Fade the translucent pill to full on hover so it's easy to hit; back on leave.
    private void Pill_MouseEnter(object sender, MouseEventArgs e) => Opacity = 1.0;

    private void Pill_MouseLeave(object sender, MouseEventArgs e)
    {
        // Stay fully opaque while the menu or the result panel is open, so moving the pointer away
        // never dims them.
        if (MenuRoot.Visibility != Visibility.Visible && PanelRoot.Visibility != Visibility.Visible)
        {
            Opacity = IdleOpacity;
        }
    }

    private void Pill_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        Opacity = 1.0; // a tapped pill is back to full opacity
        PillRoot.Visibility = Visibility.Collapsed;
        MenuRoot.Visibility = Visibility.Visible;
        // Expanding changes the window size, so the anchored corner must be computed again.
        PositionOnScreen();
    }

    private void CloseMenu_Click(object sender, RoutedEventArgs e)
    {
        ShowCollapsed();
    }

    private void MenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        if (sender is not Button button || button.Tag is not SupportMenuItem item)
        {
            return;
        }
        MenuRoot.Visibility = Visibility.Collapsed;

        // Show Help is the odd one out: it just surfaces the help info, no action.
        if (SupportActionCatalog.Normalize(item.Action) == "ShowHelp")
        {
            // The help item runs synchronously without the busy state and then shows the help
            // text.
            SupportActions.Run(_config, item);
            ShowHelpPanel();
            return;
        }

        // Every other entry acts only on a deliberate second tap: its question first, then
        // PanelConfirm runs it.
        _pending = item;
        PanelRoot.Visibility = Visibility.Visible;
        PanelText.Text = string.IsNullOrWhiteSpace(item.ConfirmText) ? SupportActionCatalog.DefaultConfirm(item.Action) : item.ConfirmText;
        PanelButtons.Visibility = Visibility.Visible;
        PanelCancel.Visibility = Visibility.Visible;
        PanelConfirm.Visibility = Visibility.Visible;
        PanelConfirm.Content = "Yes";
        PositionOnScreen();
    }

    /// <summary>Runs a confirmed entry off the UI thread, then shows the done text or the failure message.</summary>
    private async Task RunAsync(SupportMenuItem item)
    {
        _busy = true;
        PanelRoot.Visibility = Visibility.Visible;
        PanelText.Text = "Working on it…";
        PanelButtons.Visibility = Visibility.Visible;
        // A started action cannot be cancelled, so no Cancel is offered while it works.
        PanelCancel.Visibility = Visibility.Collapsed;
        PanelConfirm.Visibility = Visibility.Collapsed;
        PositionOnScreen();

        SupportActionResult result;
        try
        {
            // The action runs off the UI thread within the customer time budget, so the overlay
            // keeps responding while it works.
            result = await Task.Run(() => SupportActions.RunBounded(_config, item, SupportActions.CustomerBudget));
        }
        catch (Exception ex)
        {
            // Log it, but keep the panel operable.
            try { ActivityLog.Write("support.action", $"Support: '{item.Label}' -> {item.Action}: CRASHED ({ex.Message})", Severity.Error); }
            catch { /* best-effort */ }
            // A crash becomes a normal failure result, so the panel always ends on a message and a
            // Close button.
            result = new SupportActionResult(false, SupportActions.FailureMessage(_config), ex.Message);
        }
        finally
        {
            // Cleared in finally so a failing action can never leave the pill stuck as busy.
            _busy = false;
        }

        PanelText.Text = result.Ok ? SupportActionCatalog.DefaultDone(item.Action) : result.Message;
        PanelRoot.Visibility = Visibility.Visible;
        PanelButtons.Visibility = Visibility.Visible;
        PanelCancel.Visibility = Visibility.Collapsed;
        PanelConfirm.Visibility = Visibility.Visible;
        PanelConfirm.Content = "Close";
        // Restores the pill label and re-enables it now that the action is no longer busy.
        UpdatePillForBusy();
        PositionOnScreen();
    }

    private void PanelCancel_Click(object sender, RoutedEventArgs e)
    {
        ShowCollapsed();
    }

    private async void PanelConfirm_Click(object sender, RoutedEventArgs e)
    {
        // Confirms the question on the panel; otherwise it is the Close of a result.
        if (_pending is { } item)
        {
            _pending = null;
            await RunAsync(item);
            return;
        }
        ShowCollapsed();
    }

    private void UpdatePillForBusy()
    {
        PillRoot.IsEnabled = !_busy;
        PillText.Text = _busy
            ? "Working…"
            : string.IsNullOrWhiteSpace(_config.SupportButtonLabel) ? "Need help?" : _config.SupportButtonLabel;
    }

    private void ShowHelpPanel()
    {
        PanelRoot.Visibility = Visibility.Visible;
        PanelButtons.Visibility = Visibility.Visible;
        PanelCancel.Visibility = Visibility.Collapsed;
        PanelConfirm.Visibility = Visibility.Visible;
        PanelConfirm.Content = "Close";
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(_config.SupportHelpTitle))
        {
            lines.Add(_config.SupportHelpTitle);
        }
        if (!string.IsNullOrWhiteSpace(_config.SupportHelpBody))
        {
            lines.Add(_config.SupportHelpBody);
        }
        if (!string.IsNullOrWhiteSpace(_config.SupportHelpPhone))
        {
            lines.Add("Call or text " + _config.SupportHelpPhone);
        }
        // Blank fields are skipped so the panel never shows empty paragraphs.
        PanelText.Text = string.Join("\n\n", lines);
        PositionOnScreen();
    }
}
