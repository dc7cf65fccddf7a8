/*
 * Code-behind that only loads the widget's XAML and sets no DataContext.
 */
using System.Windows.Controls;

namespace WinNotch.Modules.Pomodoro
{
    public partial class PomodoroSmallWidget : UserControl
    {
        public PomodoroSmallWidget()
        {
            this.InitializeComponent();
        }
    }
}
