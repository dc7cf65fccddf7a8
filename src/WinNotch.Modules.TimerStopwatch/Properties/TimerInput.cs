/*
 * Lets a TextBox run a bound ICommand when Enter is pressed, through an attached Submit property.
 * Setting a non-null command hooks the box's KeyDown, setting null unhooks it, and elements that
 * are not TextBoxes are ignored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WinNotch.Modules.TimerStopwatch.Properties;

/// <summary>Attached <c>Submit</c>: Enter in the TextBox runs the command.</summary>
public static class TimerInput
{
    public static readonly DependencyProperty SubmitProperty = DependencyProperty.RegisterAttached(
        "Submit", typeof(ICommand), typeof(TimerInput), new PropertyMetadata(null, OnSubmitChanged));

    public static ICommand? GetSubmit(DependencyObject d) => (ICommand?)d.GetValue(SubmitProperty);
    public static void SetSubmit(DependencyObject d, ICommand? value) => d.SetValue(SubmitProperty, value);

    private static void OnSubmitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box) return;
        // Unsubscribing first means a repeated assignment never attaches the handler twice.
        box.KeyDown -= OnKeyDown;
        if (e.NewValue is not null) box.KeyDown += OnKeyDown;
    }

    private static void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || GetSubmit((DependencyObject)sender) is not { } command) return;
        if (command.CanExecute(null)) command.Execute(null);
        // Enter is marked handled even when CanExecute refuses, so the key goes no further.
        e.Handled = true;
    }
}
