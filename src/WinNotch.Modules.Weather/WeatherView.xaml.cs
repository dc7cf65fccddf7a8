/*
 * Code-behind for the expanded weather view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace WinNotch.Modules.Weather;

public partial class WeatherView : UserControl
{
    public WeatherView() => InitializeComponent();
}
