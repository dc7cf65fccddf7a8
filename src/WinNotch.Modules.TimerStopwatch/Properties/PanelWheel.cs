/*
 * Defines an attached Send property that makes an element run an ICommand with the mouse-wheel
 * delta as its parameter. Setting it registers a wheel handler on the element, and clearing it
 * removes that handler again. The command is read when each wheel event arrives, so a new binding
 * value takes effect without registering the handler again.
 */
using System.Windows;
using System.Windows.Input;

namespace WinNotch.Modules.TimerStopwatch.Properties;

/// <summary>Attached <c>Send</c>: the mouse wheel runs the command with its delta.</summary>
public static class PanelWheel
{
    public static readonly DependencyProperty SendProperty = DependencyProperty.RegisterAttached(
        "Send", typeof(ICommand), typeof(PanelWheel), new PropertyMetadata(null, OnSendChanged));

    public static ICommand? GetSend(DependencyObject d) => (ICommand?)d.GetValue(SendProperty);
    public static void SetSend(DependencyObject d, ICommand? value) => d.SetValue(SendProperty, value);

    private static void OnSendChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element) return;
        // The handler is removed first so that setting Send again never registers it twice.
        // Delegates to the same static method compare equal, so the new instance removes the
        // earlier one.
        element.RemoveHandler(UIElement.MouseWheelEvent, new MouseWheelEventHandler(OnMouseWheel));
        // Handled events too: a ScrollViewer inside marks every wheel event handled.
        if (e.NewValue is not null) element.AddHandler(UIElement.MouseWheelEvent, new MouseWheelEventHandler(OnMouseWheel), true);
    }

    private static void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (GetSend((DependencyObject)sender) is not { } command) return;
        if (command.CanExecute(e.Delta)) command.Execute(e.Delta);
        // The event is marked handled even when CanExecute is false, so handlers further up that
        // skip handled events do not react to it.
        e.Handled = true;
    }
}
