/*
 * Code-behind that loads its XAML and shows the scene list only when built wide.
 */
namespace WinNotch.Modules.Ambient;

using System.Windows;
using System.Windows.Controls;

public partial class AmbientWidget : UserControl
{
    public AmbientWidget(bool wide)
    {
        this.InitializeComponent();
        this.SceneList.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
    }
}
