/*
 * Builds a clock tile showing the current time, a German date and, on non-small sizes, a greeting
 * with an optional name. The constructor sizes the text blocks and hooks a one-second timer to
 * Update, starting it on Loaded and stopping it on Unloaded. Update calls the name delegate on
 * every tick, so a changed name appears within a second.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WinNotch.Core;

namespace WinNotch.Modules.Dashboard;

/// <summary>
/// The hero clock. Small: big time above the date. Larger sizes add a greeting
/// above the time; the wide clock also shows the seconds.
/// </summary>
public sealed class ClockWidget : ContentControl
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly TextBlock _time;
    private readonly TextBlock _date;
    private readonly TextBlock _greeting;
    private readonly Func<string> _name;
    private readonly bool _seconds;

    public ClockWidget(WidgetSize size, Func<string> name)
    {
        _name = name;
        // Only the Wide size adds seconds to the time.
        _seconds = size == WidgetSize.Wide;
        Focusable = false;

        var digit = size switch { WidgetSize.Small => 32d, WidgetSize.Wide => 64d, _ => 40d };
        _greeting = new TextBlock { Style = Res<Style>("T.Dim"), FontSize = size == WidgetSize.Small ? 11 : 13, TextTrimming = TextTrimming.CharacterEllipsis };
        _time = new TextBlock { Style = Res<Style>("T.Digits"), FontSize = digit, Margin = new Thickness(-2, -2, 0, 0) };
        _date = new TextBlock { Style = Res<Style>("T.Body"), FontWeight = FontWeights.SemiBold, FontSize = size == WidgetSize.Small ? 11.5 : 13.5, TextTrimming = TextTrimming.CharacterEllipsis };

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // In Small the greeting is still computed each tick but never added to the panel.
        if (size != WidgetSize.Small) text.Children.Add(_greeting);
        text.Children.Add(_time);
        text.Children.Add(_date);

        Content = new Border
        {
            Style = Res<Style>("Tile"),
            Background = new LinearGradientBrush(
                Color.FromArgb(0xA0, 0x3A, 0x10, 0x20),
                Color.FromArgb(0x8C, 0x2F, 0x2E, 0x2E), 35),
            Child = text,
        };

        _timer.Tick += (_, _) => Update();
        Loaded += (_, _) => { Update(); _timer.Start(); };
        Unloaded += (_, _) => _timer.Stop();
        // Filling the text here means it is not blank before Loaded fires.
        Update();
    }

    /// <summary>
    /// FindResource throws if the key is missing from the application resources.
    /// </summary>
    private static T Res<T>(string key) => (T)Application.Current.FindResource(key);

    private void Update()
    {
        var now = DateTime.Now;
        _time.Text = now.ToString(_seconds ? "HH:mm:ss" : "HH:mm", De);
        _date.Text = now.ToString("dddd, d. MMMM", De);
        // Hour 13 is not below 11 but is below 14, giving Mahlzeit; hour 18 falls through to Guten
        // Abend.
        var hi = now.Hour switch { < 11 => "Guten Morgen", < 14 => "Mahlzeit", < 18 => "Guten Tag", _ => "Guten Abend" };
        var name = _name();
        // A null or blank name shows the greeting alone, with no trailing comma.
        _greeting.Text = string.IsNullOrWhiteSpace(name) ? hi : $"{hi}, {name}";
    }
}
