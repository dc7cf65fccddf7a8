using System.Windows.Controls;

namespace WinNotch.Modules.Media;

/// <summary>
/// Compact media tile shown on the collapsed notch.
/// </summary>
public partial class MediaTile : UserControl
{
    /// <summary>
    /// Loads MediaTile.xaml; the tile needs no other setup here.
    /// </summary>
    public MediaTile() => InitializeComponent();
}
