using System.Windows.Controls;
using System.Windows.Input;

namespace WinNotch.Modules.TimerStopwatch;

/// <summary>Timer page: minute/second entry cells, name input and live countdown list.</summary>
public partial class TimerView : UserControl
{
    public TimerView(TimerViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        // Scroll wheel over the minute / second values stages that segment's time.
        DraftMin.MouseWheel += (_, e) => { vm.WheelDraft(minutes: true, e.Delta); e.Handled = true; };
        // Marking the wheel handled stops it from bubbling further.
        DraftSec.MouseWheel += (_, e) => { vm.WheelDraft(minutes: false, e.Delta); e.Handled = true; };

        // Focus is queued at Input priority so it runs after pending layout, letting InputBox take
        // focus once input mode (no timer selected) shows it.
        vm.FocusInputRequested += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            InputBox.Focus();
            Keyboard.Focus(InputBox);
        }, System.Windows.Threading.DispatcherPriority.Input);
    }
}
