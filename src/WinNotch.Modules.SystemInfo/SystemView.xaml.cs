/*
 * Code-behind for a WPF user control, holding no logic beyond loading its XAML.
 */
using System.Windows.Controls;

namespace WinNotch.Modules.SystemInfo;

public partial class SystemView : UserControl
{
    public SystemView() => InitializeComponent();
}
