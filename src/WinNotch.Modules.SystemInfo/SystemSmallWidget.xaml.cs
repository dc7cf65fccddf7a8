/*
 * Code-behind for a WPF user control whose constructor only loads its XAML layout.
 */
using System.Windows.Controls;

namespace WinNotch.Modules.SystemInfo;

public partial class SystemSmallWidget : UserControl
{
    public SystemSmallWidget() => InitializeComponent();
}
