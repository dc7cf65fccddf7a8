/*
 * Another WPF user control whose constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace WinNotch.Modules.Screenshot;

public partial class ScreenshotWidget : UserControl
{
    public ScreenshotWidget()
    {
        // Without this call the control shows nothing from its markup.
        InitializeComponent();
    }
}
