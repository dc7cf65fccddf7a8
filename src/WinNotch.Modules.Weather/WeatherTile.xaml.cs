/*
 * Code-behind for the dashboard tile and large widget; loads its XAML.
 */
using System.Windows.Controls;

namespace WinNotch.Modules.Weather;

public partial class WeatherTile : UserControl
{
    public WeatherTile() => InitializeComponent();
}
