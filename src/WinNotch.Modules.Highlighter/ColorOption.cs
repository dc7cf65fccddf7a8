/*
 * A named colour for binding, with its brush and a selection flag whose generated IsSelected
 * property raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;
using WinNotch.Core;

namespace WinNotch.Modules.Highlighter;

/// <summary>One entry of the colour picker.</summary>
public sealed partial class ColorOption : ObservableObject
{
    public ColorOption(string name, Color color)
    {
        Name = name;
        Color = color;
        Brush = Palette.Brush(color);
    }

    public string Name { get; }
    public Color Color { get; }
    public Brush Brush { get; }
    /// <summary>
    /// Alpha is dropped: R=255, G=128, B=0 gives "#FF8000".
    /// </summary>
    public string Hex => $"#{Color.R:X2}{Color.G:X2}{Color.B:X2}";

    [ObservableProperty] private bool _isSelected;
}
