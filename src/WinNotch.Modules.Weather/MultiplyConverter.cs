/*
 * Multiplies a bound value by the converter parameter, reading both as doubles; converting back is
 * not supported.
 */
using System.Globalization;
using System.Windows.Data;

namespace WinNotch.Modules.Weather;

/// <summary>Multiplies a numeric value by a numeric parameter.</summary>
public sealed class MultiplyConverter : IValueConverter
{
    /// <summary>
    /// Invariant culture makes a string parameter such as "0.5" parse the same under any UI
    /// culture, so a value of 40 yields 20.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        global::System.Convert.ToDouble(value, CultureInfo.InvariantCulture)
        * global::System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
