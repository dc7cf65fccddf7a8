/*
 * Holds the cursor highlighter's options and shows them as a dashboard tile. HighlighterViewModel
 * reads each option from IModuleSettings in its constructor. After that, every change is written
 * back through Save, and the changed callback is invoked so the owner can react. The on/off state
 * is kept in memory only, and switching it is handed to the toggle callback. HighlighterWidget
 * binds to the view model and shows a coloured toggle button plus, in the compact size, a radio
 * group for the three styles.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WinNotch.Core;
using WinNotch.Core.Ui;

namespace WinNotch.Modules.Highlighter;

/// <summary>
/// The order matters: the numeric values 0 to 2 are what is stored under "style" and what
/// StyleIndex and the radio buttons use.
/// </summary>
public enum HighlightStyle { Ring, Glow, Spotlight }

// ---- ViewModel ------------------------------------------------------------

public sealed partial class HighlighterViewModel : ObservableObject
{
    private readonly IModuleSettings _settings;
    private readonly Action _changed;
    private readonly Action _toggle;
    /// <summary>
    /// Stays true while the constructor assigns the loaded values. The generated change handlers
    /// still fire then, but Save neither writes back nor raises _changed. It is cleared at the end
    /// of the constructor.
    /// </summary>
    private bool _loading = true;

    public ObservableCollection<ColorOption> Colors { get; } = new();

    [ObservableProperty] private bool _isOn;
    [ObservableProperty] private HighlightStyle _style;
    [ObservableProperty] private string _colorHex = "#FFD60A";
    [ObservableProperty] private double _radius = 48;
    [ObservableProperty] private bool _clicks = true;
    [ObservableProperty] private bool _hideWhenIdle;
    [ObservableProperty] private double _dim = 0.55;

    public HighlighterViewModel(IModuleSettings settings, Action changed, Action toggle)
    {
        _settings = settings;
        _changed = changed;
        _toggle = toggle;

        // Cursor-Farben — Gelb zuerst.
        foreach (var (n, c) in new (string, System.Windows.Media.Color)[]
                 { ("Gelb", System.Windows.Media.Color.FromRgb(0xFF, 0xD6, 0x0A)), ("Himbeere", Palette.AccentLight),
                   ("Orange", Palette.Orange), ("Grün", Palette.Green),
                   ("Blau", Palette.Teal), ("Weiß", System.Windows.Media.Colors.White) })
            Colors.Add(new(n, c));

        // Out-of-range stored values are clamped rather than cast directly, so a stored 7 becomes
        // 2 (Spotlight) and -1 becomes Ring.
        Style = (HighlightStyle)Math.Clamp(settings.Get("style", 0), 0, 2);
        ColorHex = settings.Get("color", "#FFD60A");
        Radius = OverlayMath.ClampRadius(settings.Get("radius", 48.0));
        Clicks = settings.Get("clicks", true);
        HideWhenIdle = settings.Get("hideWhenIdle", false);
        Dim = OverlayMath.ClampDim(settings.Get("dim", 0.55));
        // Needed because OnColorHexChanged only runs when the value differs from the field's
        // initial "#FFD60A". A stored yellow raises no change, so the selection flags would
        // otherwise stay unset.
        SelectColor(ColorHex);
        _loading = false;
    }

    /// <summary>
    /// The setter casts without any range check; SetStyle clamps the value before assigning it
    /// here.
    /// </summary>
    public int StyleIndex { get => (int)Style; set => Style = (HighlightStyle)value; }
    public bool IsSpotlight => Style == HighlightStyle.Spotlight;
    /// <summary>
    /// Finds the palette entry whose Hex matches ColorHex, ignoring case. A hex outside the palette
    /// falls back to the first entry, the yellow.
    /// </summary>
    public System.Windows.Media.Color Color =>
        Colors.FirstOrDefault(c => c.Hex.Equals(ColorHex, StringComparison.OrdinalIgnoreCase))?.Color ?? Colors[0].Color;
    public System.Windows.Media.Brush ColorBrush => Palette.Brush(Color);
    public string RadiusText => $"{Radius:0} px";
    /// <summary>
    /// Dim is a fraction, so 0.55 is shown as "55 %".
    /// </summary>
    public string DimText => $"{Dim * 100:0} %";
    public string ToggleText => IsOn ? "Ausschalten" : "Einschalten";

    /// <summary>
    /// Built anew on every read, so it is a snapshot of the options at that moment.
    /// </summary>
    public HighlighterLook Look => new(Style, Color, Radius, Clicks, HideWhenIdle, Dim);

    /// <summary>
    /// Every persisted option passes through here. While loading it does nothing; otherwise it
    /// stores the single value and notifies the owner once per change.
    /// </summary>
    private void Save<T>(string key, T value)
    {
        if (_loading) return;
        _settings.Set(key, value);
        _changed();
    }

    private void SelectColor(string hex)
    {
        foreach (var c in Colors) c.IsSelected = c.Hex.Equals(hex, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// IsOn is never saved; only the button label follows it.
    /// </summary>
    partial void OnIsOnChanged(bool value) => OnPropertyChanged(nameof(ToggleText));
    partial void OnStyleChanged(HighlightStyle value)
    {
        OnPropertyChanged(nameof(StyleIndex));
        OnPropertyChanged(nameof(IsSpotlight));
        Save("style", (int)value);
    }
    partial void OnColorHexChanged(string value)
    {
        SelectColor(value);
        OnPropertyChanged(nameof(Color));
        OnPropertyChanged(nameof(ColorBrush));
        Save("color", value);
    }
    /// <summary>
    /// Saved rounded to whole pixels, so 47.6 is stored as 48 while the in-memory Radius keeps
    /// 47.6.
    /// </summary>
    partial void OnRadiusChanged(double value) { OnPropertyChanged(nameof(RadiusText)); Save("radius", Math.Round(value)); }
    partial void OnClicksChanged(bool value) => Save("clicks", value);
    partial void OnHideWhenIdleChanged(bool value) => Save("hideWhenIdle", value);
    /// <summary>
    /// Saved to two decimals, so 0.556 is stored as 0.56.
    /// </summary>
    partial void OnDimChanged(double value) { OnPropertyChanged(nameof(DimText)); Save("dim", Math.Round(value, 2)); }

    [RelayCommand] private void Toggle() => _toggle();
    [RelayCommand] private void PickColor(ColorOption c) { if (c != null) ColorHex = c.Hex; }
    /// <summary>
    /// Receives the index as a string command parameter. Non-numeric input is ignored and numbers
    /// are clamped, so "5" selects Spotlight.
    /// </summary>
    [RelayCommand] private void SetStyle(string index) { if (int.TryParse(index, out var i)) StyleIndex = Math.Clamp(i, 0, 2); }
}

// ---- Widget ---------------------------------------------------------------

public sealed class HighlighterWidget : System.Windows.Controls.ContentControl
{
    /// <summary>
    /// One-way converter for the status line: true shows "An", and anything else, including null,
    /// shows "Aus". ConvertBack leaves the source unchanged.
    /// </summary>
    private sealed class OnOffConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value is true ? "An" : "Aus";
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => System.Windows.Data.Binding.DoNothing;
    }

    /// <summary>
    /// Builds the whole visual tree in code with vm as DataContext; size decides whether the style
    /// selector is added.
    /// </summary>
    public HighlighterWidget(HighlighterViewModel vm, WidgetSize size)
    {
        Focusable = false;
        DataContext = vm;

        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        header.Children.Add(new System.Windows.Controls.TextBlock
            { Text = HighlighterModule.Glyph, Style = Res<Style>("T.Icon"), FontSize = 11, Foreground = Res<System.Windows.Media.Brush>("Brush.Yellow") });
        header.Children.Add(new System.Windows.Controls.TextBlock
            { Text = "HIGHLIGHTER", Style = Res<Style>("T.Caption"), Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });

        // Farbpunkt + Status
        var dot = new Border { Width = 46, Height = 46, CornerRadius = new CornerRadius(23), BorderThickness = new Thickness(3) };
        dot.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("ColorBrush"));
        var glyph = new System.Windows.Controls.TextBlock
            { Text = HighlighterModule.Glyph, Style = Res<Style>("T.Icon"), FontSize = 18, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        void updDot()
        {
            // When on, the dot is filled with the highlight colour at alpha 64 of 255, roughly a
            // quarter opacity. When off, it is transparent.
            dot.Background = vm.IsOn ? new SolidColorBrush(System.Windows.Media.Color.FromArgb(64, vm.Color.R, vm.Color.G, vm.Color.B)) : System.Windows.Media.Brushes.Transparent;
        }
        void updGlyph() => glyph.Foreground = vm.IsOn ? vm.ColorBrush : Res<System.Windows.Media.Brush>("Brush.TextDim");
        dot.Child = glyph;
        // Background and glyph colour are assigned directly rather than bound. They are therefore
        // refreshed here when IsOn or ColorHex changes, and once immediately below for the initial
        // state.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.IsOn) || e.PropertyName == nameof(vm.ColorHex)) { updDot(); updGlyph(); } };
        updDot(); updGlyph();

        var status = new System.Windows.Controls.TextBlock { Style = Res<Style>("T.Dim"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
        status.SetBinding(System.Windows.Controls.TextBlock.TextProperty,
            new System.Windows.Data.Binding(nameof(vm.IsOn)) { Converter = new OnOffConverter() });

        var toggle = new Button
        {
            Style = Res<Style>("Btn.Base"),
            Content = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Children = { dot, status } },
            Command = vm.ToggleCommand,
            ToolTip = "Maus-Highlighter an/aus (Strg+Alt+M)"
        };
        Att.SetCornerRadius(toggle, new CornerRadius(12));

        var panel = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);

        if (size == WidgetSize.Compact)
        {
            var right = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
            foreach (var (name, idx) in new (string, int)[] { ("Ring", 0), ("Lichtkreis", 1), ("Spotlight", 2) })
            {
                // The group name includes this widget's hash code, so the radio buttons of
                // separate widget instances form separate groups.
                var r = new RadioButton
                {
                    Style = Res<Style>("Seg"),
                    Content = name,
                    GroupName = "hw-" + GetHashCode(),
                    Margin = new Thickness(0, 0, 0, 2)
                };
                // The checked state comes from the "Equals" converter resource, given StyleIndex
                // and this button's index as a string.
                r.SetBinding(ToggleButton.IsCheckedProperty,
                    new System.Windows.Data.Binding(nameof(vm.StyleIndex)) { Converter = Res<System.Windows.Data.IValueConverter>("Equals"), ConverterParameter = idx.ToString() });
                right.Children.Add(r);
            }
            var bottom = new DockPanel();
            DockPanel.SetDock(right, Dock.Right);
            bottom.Children.Add(right);
            // Added last, so the DockPanel's last-child fill gives the toggle the space left of
            // the docked style list.
            bottom.Children.Add(toggle);
            panel.Children.Add(bottom);
        }
        else
        {
            // Without the compact selector, the toggle fills everything below the header.
            panel.Children.Add(toggle);
        }

        Content = new Border
        {
            Style = Res<Style>("Tile"),
            Padding = new Thickness(12, 10, 12, 8),
            Child = panel
        };
    }

    /// <summary>
    /// Looks up application-level resources. FindResource throws if the key is missing, and the
    /// cast throws if the resource has a different type.
    /// </summary>
    private static T Res<T>(string key) => (T)System.Windows.Application.Current.FindResource(key);
}
