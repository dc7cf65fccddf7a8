using System.Windows.Controls;

namespace WinNotch.Modules.TimerStopwatch;

/// <summary>Compact running/finished countdown cards.</summary>
public partial class TimerTile : UserControl
{
    public TimerTile(TimerViewModel vm)
    {
        InitializeComponent();
        // The tile binds to Countdowns[1] of this shared view model.
        DataContext = vm;
    }
}
