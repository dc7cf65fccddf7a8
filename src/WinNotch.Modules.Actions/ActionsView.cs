using System.Windows.Controls;

namespace WinNotch.Modules.Actions;

public partial class ActionsView : UserControl
{
    public ActionsView()
    {
        // Builds the content declared in ActionsView.xaml.
        InitializeComponent();
    }
}
