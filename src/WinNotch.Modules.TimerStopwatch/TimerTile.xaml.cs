using System.Windows.Controls;

namespace WinNotch.Modules.TimerStopwatch;

/// <summary>Compact running/finished countdown cards.</summary>
public partial class TimerTile : UserControl
{
    public TimerTile(TimerViewModel vm)
    {
        InitializeComponent();
        // The tile binds to Timers[0], the first timer of this shared view model.
        DataContext = vm;
    }
}
