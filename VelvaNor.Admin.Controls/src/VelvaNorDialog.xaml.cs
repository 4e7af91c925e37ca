/*
 * Shows a modal themed message box built only through static helpers, since the constructor is
 * private. Show creates the window, sets its owner, lets Configure fill in text, icon colour,
 * glyph and buttons, then blocks in ShowDialog. Only the confirm helper returns the outcome, which
 * is true when the user confirms by button or by Enter.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace VelvaNor.Admin.Controls;

/// <summary>
/// The variant selects the icon colour and glyph, and Confirm is the only one that shows a Cancel
/// button.
/// </summary>
public enum DialogVariant
{
    Info,
    Success,
    Warning,
    Error,
    Confirm,
}

public partial class VelvaNorDialog : Window
{
    private VelvaNorDialog()
    {
        InitializeComponent();
        // Enter counts as confirming and Escape as cancelling in every variant, including the
        // single-button ones.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
            }
            else if (e.Key == Key.Enter)
            {
                DialogResult = true;
                Close();
            }
        };
    }

    private void Configure(DialogVariant variant, string title, string body,
        string confirmText, string cancelText, bool destructive)
    {
        TitleText.Text = title ?? "";
        BodyText.Text = body ?? "";

        // Info has no arm of its own and falls to the default, as does any cast value outside the
        // enum; for example, (DialogVariant)99 gets the blue "i".
        var (color, glyph) = variant switch
        {
            DialogVariant.Success => (Color.FromRgb(0x7F, 0xD3, 0x7A), "✓"),
            DialogVariant.Warning => (Color.FromRgb(0xF4, 0xC7, 0x7B), "!"),
            DialogVariant.Error => (Color.FromRgb(0xFF, 0xB4, 0xAB), "!"),
            DialogVariant.Confirm => (Color.FromRgb(0xFF, 0xD7, 0x00), "?"),
            _ => (Color.FromRgb(0x82, 0xB1, 0xFF), "i"),
        };

        IconCircle.Fill = new SolidColorBrush(color);
        IconGlyph.Text = glyph;

        ConfirmButton.Content = confirmText;
        // cancelText and destructive take effect only for Confirm, which is why the other helpers
        // pass fixed placeholders.
        if (variant == DialogVariant.Confirm)
        {
            CancelButton.Content = cancelText;
            CancelButton.Visibility = Visibility.Visible;
            // FindResource throws when DangerButtonStyle cannot be resolved from the dialog, so a
            // destructive confirm needs that style available.
            if (destructive)
                ConfirmButton.Style = (Style)FindResource("DangerButtonStyle");
        }
        else
        {
            CancelButton.Visibility = Visibility.Collapsed;
        }
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    public static void ShowInfo(Window? owner, string title, string body)
        => Show(owner, DialogVariant.Info, title, body, "OK", "Cancel", false);

    public static void ShowSuccess(Window? owner, string title, string body)
        => Show(owner, DialogVariant.Success, title, body, "OK", "Cancel", false);

    public static void ShowWarning(Window? owner, string title, string body)
        => Show(owner, DialogVariant.Warning, title, body, "OK", "Cancel", false);

    public static void ShowError(Window? owner, string title, string body)
        => Show(owner, DialogVariant.Error, title, body, "OK", "Cancel", false);

    public static bool ShowConfirm(Window? owner, string title, string body,
        string confirmText = "Confirm", string cancelText = "Cancel",
        bool destructive = false)
        => Show(owner, DialogVariant.Confirm, title, body, confirmText, cancelText, destructive);

    private static bool Show(Window? owner, DialogVariant variant, string title,
        string body, string confirmText, string cancelText, bool destructive)
    {
        var dialog = new VelvaNorDialog { Owner = owner };
        dialog.Configure(variant, title, body, confirmText, cancelText, destructive);
        // ShowDialog returns a nullable bool; comparing with true turns both false and no result,
        // such as closing from the title bar, into false.
        return dialog.ShowDialog() == true;
    }
}
