/*
 * Code-behind for a WPF user control; construction just builds the XAML-defined tree.
 */
using System.Windows.Controls;

namespace WinNotch.Modules.SystemInfo;

public partial class SystemTile : UserControl
{
    public SystemTile() => InitializeComponent();
}
