/*
 * Loads the view's XAML and binds it to the given view model, as the tile does.
 */
using System.Windows.Controls;

namespace WinNotch.Modules.Pomodoro
{
    public partial class PomodoroView : UserControl
    {
        public PomodoroView(PomodoroViewModel vm)
        {
            this.InitializeComponent();
            this.DataContext = vm;
        }
    }
}
