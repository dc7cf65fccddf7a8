/*
 * Hosts the action buttons, with an optional wide layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace WinNotch.Modules.Actions;

public partial class ActionsWidget : UserControl
{
    public ActionsWidget(bool wide)
    {
        InitializeComponent();
        // Without wide, the XAML's layout and sign-out visibility stay as declared.
        if (wide)
        {
            Buttons.Rows = 1;
            Buttons.Columns = 5;
            SignOut.Visibility = Visibility.Visible;
        }
    }
}
