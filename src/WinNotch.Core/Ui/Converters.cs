using System.Globalization;
using System.Windows.Data;

namespace WinNotch.Core.Ui;

/// <summary>
/// Vergleicht eine Zahl mit dem Parameter ("0", "1", …) für RadioButton.IsChecked; zurück
/// liefert ein angehakter Knopf seine Zahl.
/// </summary>
public sealed class EqualsConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int i && i == int.Parse((string)parameter!, CultureInfo.InvariantCulture);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? int.Parse((string)parameter!, CultureInfo.InvariantCulture) : Binding.DoNothing;
}
