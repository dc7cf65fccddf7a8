/*
 * WPF user control whose constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace WinNotch.Modules.Screenshot;

public partial class ScreenshotView : UserControl
{
    public ScreenshotView()
    {
        // Builds the markup-defined visuals and sets named element fields.
        InitializeComponent();
    }
}
