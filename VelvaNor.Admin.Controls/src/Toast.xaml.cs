using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace VelvaNor.Admin.Controls;

public partial class Toast : UserControl
{
    /// <summary>
    /// One popup list per owner window, so notices stack separately for each window.
    /// </summary>
    private static readonly Dictionary<Window, List<Popup>> _activeByWindow = new();

    public Toast()
    {
        InitializeComponent();
    }

    public static void ShowSuccess(Window? owner, string message)
        => Show(owner, message, (Color)ColorConverter.ConvertFromString("#7FD37A")!, TimeSpan.FromSeconds(3));

    public static void ShowInfo(Window? owner, string message)
        => Show(owner, message, (Color)ColorConverter.ConvertFromString("#82B1FF")!, TimeSpan.FromSeconds(3));

    public static void ShowError(Window? owner, string message)
        => Show(owner, message, (Color)ColorConverter.ConvertFromString("#FFB4AB")!, TimeSpan.FromSeconds(5));

    /// <summary>
    /// A null owner shows nothing, because the popup needs a window to anchor to.
    /// </summary>
    private static void Show(Window? owner, string message, Color iconColor, TimeSpan hold)
    {
        if (owner == null) return;

        var toast = new Toast();
        toast.ToastText.Text = message ?? "";
        toast.ToastIcon.Fill = new SolidColorBrush(iconColor);

        if (!_activeByWindow.TryGetValue(owner, out var stack))
        {
            stack = new List<Popup>();
            _activeByWindow[owner] = stack;
        }

        // The slot is the lowest one no notice holds, fixed when the notice is shown; it does not
        // move when earlier notices leave. With height 40, slot 2 sits 24 + 2·48 = 120 above the
        // bottom-right corner's bottom offset.
        var stackIndex = 0;
        while (stack.Exists(p => (int)p.Tag == stackIndex)) stackIndex++;
        var popup = new Popup
        {
            Tag = stackIndex,
            Placement = PlacementMode.Custom,
            PlacementTarget = owner,
            CustomPopupPlacementCallback = (size, target, _) =>
            {
                var y = target.Height - size.Height - 24 - (stackIndex * (size.Height + 8));
                var x = target.Width - size.Width - 24;
                return new[] { new CustomPopupPlacement(new Point(x, y), PopupPrimaryAxis.None) };
            },
            AllowsTransparency = true,
            StaysOpen = true,
            Child = toast,
            IsOpen = true,
        };
        // The list is only pruned after the fade-out, so a fading notice keeps its slot.
        stack.Add(popup);

        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220));
        var slide = new DoubleAnimation(40, 0, TimeSpan.FromMilliseconds(220));
        toast.ToastBorder.BeginAnimation(OpacityProperty, fadeIn);
        toast.ToastTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slide);

        // Each notice has its own timer: success and info stay for 3 s, error for 5 s, then a 180
        // ms fade.
        var dismiss = new DispatcherTimer { Interval = hold };
        dismiss.Tick += (_, _) =>
        {
            dismiss.Stop();
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(180));
            // The popup is closed and removed only once the fade finishes, so it stays visible for
            // the whole fade.
            fadeOut.Completed += (_, _) =>
            {
                popup.IsOpen = false;
                stack.Remove(popup);
                // A window with no notice left is dropped, so a closed one is not kept alive.
                if (stack.Count == 0) _activeByWindow.Remove(owner);
            };
            toast.ToastBorder.BeginAnimation(OpacityProperty, fadeOut);
        };
        dismiss.Start();
    }
}
