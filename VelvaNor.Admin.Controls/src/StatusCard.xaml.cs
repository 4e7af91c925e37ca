/*
 * Shows a labelled value card whose Label, Value and SubValue dependency properties are copied
 * into named text elements through change callbacks. IsAlert recolours only the value text, and a
 * left-button release anywhere on the card raises Click. The callbacks run only when a value
 * changes, so until a property is set the elements keep whatever the markup gives them.
 */
using System.Windows;
using System.Windows.Controls;

namespace VelvaNor.Admin.Controls;

public partial class StatusCard : UserControl
{
    /// <summary>
    /// The callback writes the new string straight into LabelText, so binding or setting Label is
    /// the only way the text updates; Value and SubValue follow the same pattern.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(StatusCard),
            new PropertyMetadata("", (d, e) => ((StatusCard)d).LabelText.Text = (string)e.NewValue));

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(string), typeof(StatusCard),
            new PropertyMetadata("", (d, e) => ((StatusCard)d).ValueText.Text = (string)e.NewValue));

    public static readonly DependencyProperty SubValueProperty =
        DependencyProperty.Register(nameof(SubValue), typeof(string), typeof(StatusCard),
            new PropertyMetadata("", (d, e) => ((StatusCard)d).SubText.Text = (string)e.NewValue));

    public static readonly DependencyProperty IsAlertProperty =
        DependencyProperty.Register(nameof(IsAlert), typeof(bool), typeof(StatusCard),
            new PropertyMetadata(false, OnIsAlertChanged));

    private static void OnIsAlertChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not StatusCard card) return;
        // Alert picks the ErrorBrush resource, otherwise TextPrimaryBrush, both looked up by key
        // through the card's resource chain.
        var key = (bool)e.NewValue ? "ErrorBrush" : "TextPrimaryBrush";
        // If the key resolves to nothing or to a non-brush, the current foreground is left as it
        // is rather than cleared.
        if (card.TryFindResource(key) is System.Windows.Media.Brush brush)
            card.ValueText.Foreground = brush;
    }

    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string Value { get => (string)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public string SubValue { get => (string)GetValue(SubValueProperty); set => SetValue(SubValueProperty, value); }
    public bool IsAlert { get => (bool)GetValue(IsAlertProperty); set => SetValue(IsAlertProperty, value); }

    public event RoutedEventHandler? Click;

    public StatusCard()
    {
        InitializeComponent();
        // Click is a plain CLR event: the sender is the card, and the arguments carry no routed
        // event, so handlers up the tree never see it.
        Card.MouseLeftButtonUp += (_, _) => Click?.Invoke(this, new RoutedEventArgs());
    }
}
