/*
 * Builds settings pages in code. Page, Card and Row only arrange elements. Text, Switch and Slider
 * read their starting value once through get and call set on user edits, so later changes to the
 * stored value don't show until the page is rebuilt.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace WinNotch.Core.Ui;

/// <summary>
/// Baut die Einstellungsseiten der Module aus einfachen Steuerelementen; jedes liest und schreibt
/// über die übergebenen Delegates.
/// </summary>
public static class SettingsUi
{
    public static FrameworkElement Page(params FrameworkElement[] sections)
    {
        var panel = new StackPanel { Margin = new Thickness(16) };
        foreach (var s in sections) panel.Children.Add(s);
        // Auto shows the scroll bar only when the sections are taller than the available space.
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    public static FrameworkElement Card(params FrameworkElement[] rows)
    {
        var panel = new StackPanel();
        foreach (var r in rows) panel.Children.Add(r);
        var card = new Border { Child = panel, Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 12) };
        // A dynamic resource reference, so the card follows the "Tile" style even if it is
        // replaced at run time.
        card.SetResourceReference(FrameworkElement.StyleProperty, "Tile");
        return card;
    }

    public static FrameworkElement Hint(string text)
        => Label(text, "T.Dim", new Thickness(2, 0, 2, 12));

    /// <summary>Titel und Beschreibung links, das Steuerelement rechts.</summary>
    public static FrameworkElement Row(string title, string? description, FrameworkElement control)
    {
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The first column takes the remaining width and the Auto column fits the control, so long
        // titles wrap instead of pushing the control out.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        text.Children.Add(Label(title, "T.Body", default));
        if (!string.IsNullOrEmpty(description)) text.Children.Add(Label(description, "T.Dim", default));
        control.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        grid.Children.Add(text);
        grid.Children.Add(control);
        return grid;
    }

    public static FrameworkElement Button(string text, Action onClick)
    {
        var button = new Button { Content = text, Padding = new Thickness(12, 6, 12, 6) };
        button.SetResourceReference(FrameworkElement.StyleProperty, "Btn.Base");
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Übernimmt die Eingabe mit Enter oder beim Verlassen des Felds.</summary>
    public static FrameworkElement Text(string title, string? description, Func<string> get, Action<string> set, string? placeholder = null)
    {
        var box = new TextBox { Text = get(), Width = 200, ToolTip = placeholder };
        // last holds the value most recently read or passed to set, so Commit skips set when focus
        // leaves without an edit.
        var last = box.Text;
        void Commit()
        {
            if (box.Text == last) return;
            last = box.Text;
            set(box.Text);
        }
        box.LostKeyboardFocus += (_, _) => Commit();
        // Enter commits but keeps focus; the later LostKeyboardFocus then finds the text unchanged
        // and does nothing.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) Commit(); };
        return Row(title, description, box);
    }

    public static FrameworkElement Switch(string title, string? description, Func<bool> get, Action<bool> set)
    {
        var box = new CheckBox { IsChecked = get() };
        // Click fires only on user toggles, not on the initial IsChecked assignment, so building
        // the row never calls set.
        box.Click += (_, _) => set(box.IsChecked == true);
        return Row(title, description, box);
    }

    public static FrameworkElement Slider(string title, string? description, double min, double max, double step,
                                          Func<double> get, Action<double> set, Func<double, string> format)
    {
        // Value is assigned after Minimum and Maximum, so it is clamped into range. It is also set
        // before ValueChanged is hooked up, so construction never calls set.
        var slider = new Slider
        {
            Minimum = min, Maximum = max, SmallChange = step, LargeChange = step,
            TickFrequency = step, IsSnapToTickEnabled = true, Value = get(), Width = 160,
        };
        var value = Label(format(slider.Value), "T.Body", new Thickness(8, 0, 0, 0));
        // Updates the label and calls set on every value change, including each step while the
        // thumb is dragged.
        slider.ValueChanged += (_, e) =>
        {
            ((TextBlock)value).Text = format(e.NewValue);
            set(e.NewValue);
        };
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(slider);
        panel.Children.Add(value);
        return Row(title, description, panel);
    }

    private static FrameworkElement Label(string text, string style, Thickness margin)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = margin };
        block.SetResourceReference(FrameworkElement.StyleProperty, style);
        return block;
    }
}
