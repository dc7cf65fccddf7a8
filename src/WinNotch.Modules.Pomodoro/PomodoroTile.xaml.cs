/*
 * Loads the tile's XAML and makes the supplied view model the source for its bindings.
 */
using System.Windows.Controls;

namespace WinNotch.Modules.Pomodoro
{
    public partial class PomodoroTile : UserControl
    {
        public PomodoroTile(PomodoroViewModel vm)
        {
            this.InitializeComponent();
            this.DataContext = vm;
        }
    }
}
