/*
 * Loads the small timer widget's XAML; the module assigns the shared timer view model as its
 * DataContext.
 */
using System.Windows.Controls;

namespace WinNotch.Modules.TimerStopwatch;

public partial class TimerSmallWidget : UserControl
{
    public TimerSmallWidget() => InitializeComponent();
}
