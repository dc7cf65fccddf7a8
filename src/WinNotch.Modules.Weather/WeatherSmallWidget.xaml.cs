/*
 * Code-behind for the compact widget; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace WinNotch.Modules.Weather;

public partial class WeatherSmallWidget : UserControl
{
    public WeatherSmallWidget() => InitializeComponent();
}
