/*
 * Code-behind for a view; the constructor only loads its XAML.
 */
namespace WinNotch.Modules.Ambient;

using System.Windows;
using System.Windows.Controls;

public partial class AmbientView : UserControl
{
    public AmbientView()
    {
        this.InitializeComponent();
    }
}
