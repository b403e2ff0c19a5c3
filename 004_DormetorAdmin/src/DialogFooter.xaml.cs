/*
 * A reusable Save/Cancel footer for dialog views. Its inner buttons re-raise their clicks as
 * bubbling routed events from the footer itself, so a host handles Save and Cancel on the footer.
 * The host can also set the save caption, switch the save button on or off, and set an error line.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dormetor.Admin;

public partial class DialogFooter : UserControl
{
    /// <summary>
    /// Bubbling routing lets handlers on the footer, or on any ancestor, receive the event.
    /// </summary>
    public static readonly RoutedEvent SaveEvent =
        EventManager.RegisterRoutedEvent(
            nameof(Save), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(DialogFooter));

    public static readonly RoutedEvent CancelEvent =
        EventManager.RegisterRoutedEvent(
            nameof(Cancel), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(DialogFooter));

    public static readonly DependencyProperty SaveButtonTextProperty =
        DependencyProperty.Register(
            nameof(SaveButtonText), typeof(string), typeof(DialogFooter),
            new PropertyMetadata("Save"));

    public event RoutedEventHandler Save
    {
        add    => AddHandler(SaveEvent, value);
        remove => RemoveHandler(SaveEvent, value);
    }

    public event RoutedEventHandler Cancel
    {
        add    => AddHandler(CancelEvent, value);
        remove => RemoveHandler(CancelEvent, value);
    }

    public string SaveButtonText
    {
        get => (string)GetValue(SaveButtonTextProperty);
        set => SetValue(SaveButtonTextProperty, value);
    }

    /// <summary>
    /// This property is write-only. Setting an empty string clears the error line.
    /// </summary>
    public string ErrorMessage { set => ErrorTextBlock.Text = value; }

    public bool SaveEnabled
    {
        // This maps directly onto the inner button's IsEnabled, with no separate stored state.
        get => SaveButtonPart.IsEnabled;
        set => SaveButtonPart.IsEnabled = value;
    }

    public DialogFooter()
    {
        InitializeComponent();
    }

    private void SaveButtonPart_Click(object sender, RoutedEventArgs e)
        => RaiseEvent(new RoutedEventArgs(SaveEvent, this));

    private void CancelButtonPart_Click(object sender, RoutedEventArgs e)
        => RaiseEvent(new RoutedEventArgs(CancelEvent, this));
}
