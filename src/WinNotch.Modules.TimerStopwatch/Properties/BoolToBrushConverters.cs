using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace WinNotch.Modules.TimerStopwatch.Properties;

/// <summary>Converters for the timer views, used via x:Static.</summary>
public static class BoolToBrushConverters
{
    private static readonly Brush DraftFill = Frozen(Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF));
    private static readonly Brush DraftBorder = Frozen(Color.FromArgb(0x4D, 0xFF, 0xFF, 0xFF));
    private static readonly Brush IdleFill = Frozen(Color.FromArgb(0x0A, 0xFF, 0xFF, 0xFF));

    /// <summary>Minute/second cell background from HasTimer: highlighted while drafting (no timer selected).</summary>
    public static IValueConverter DraftCreationFill { get; } =
        new Conv(v => v is true ? IdleFill : DraftFill);

    /// <summary>Minute/second cell border from HasTimer: visible while drafting (no timer selected).</summary>
    public static IValueConverter DraftCreationBorder { get; } =
        new Conv(v => v is true ? Brushes.Transparent : DraftBorder);

    /// <summary>Count &gt; 0 → Visible (shows the list once it has entries).</summary>
    public static IValueConverter CountToVisibilityInverseConverter { get; } =
        new Conv(v => Vis(v is int n && n > 0));

    /// <summary>Empty name → Visible (the marker stands in for the name).</summary>
    public static IValueConverter DashForEmptyConverter { get; } =
        new Conv(v => Vis(string.IsNullOrEmpty(v as string)));

    /// <summary>Non-empty name → Visible.</summary>
    public static IValueConverter NameForNonEmptyConverter { get; } =
        new Conv(v => Vis(!string.IsNullOrEmpty(v as string)));

    /// <summary>Non-empty text → Visible.</summary>
    public static IValueConverter NotEmptyToVisibilityConverter { get; } =
        new Conv(v => Vis(!string.IsNullOrEmpty(v as string)));

    public static IValueConverter BoolToVisibilityConverter { get; } =
        new Conv(v => Vis(v is true));

    public static IValueConverter BoolToInverseVisibilityConverter { get; } =
        new Conv(v => Vis(v is not true));

    private static Visibility Vis(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private sealed class Conv(Func<object?, object> convert) : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => convert(value);

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            Binding.DoNothing;
    }
}
