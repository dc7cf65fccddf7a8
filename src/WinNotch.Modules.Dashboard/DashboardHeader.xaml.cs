using System.Windows;
using System.Windows.Controls;

namespace WinNotch.Modules.Dashboard;

/// <summary>
/// The dashboard's own shelf header.
/// </summary>
public partial class DashboardHeader : UserControl
{
    /// <summary>
    /// InitializeComponent loads the XAML markup; without it the header renders empty.
    /// </summary>
    public DashboardHeader() => InitializeComponent();
}
