/*
 * Shared colors for the notch, plus a helper that wraps a color in a frozen SolidColorBrush.
 */
using System.Windows.Media;

namespace WinNotch.Core;

/// <summary>Die Farben der Notch.</summary>
public static class Palette
{
    public static readonly Color Accent = Color.FromRgb(0xD8, 0x1B, 0x60);
    /// <summary>Himbeere, hell.</summary>
    public static readonly Color AccentLight = Color.FromRgb(0xF0, 0x62, 0x92);
    public static readonly Color Blue = Color.FromRgb(0x0A, 0x84, 0xFF);
    public static readonly Color Green = Color.FromRgb(0x30, 0xD1, 0x58);
    public static readonly Color Orange = Color.FromRgb(0xFF, 0x9F, 0x0A);
    public static readonly Color Purple = Color.FromRgb(0xBF, 0x5A, 0xF2);
    public static readonly Color Teal = Color.FromRgb(0x40, 0xC8, 0xE0);

    /// <summary>Ein eingefrorener Pinsel der Farbe.</summary>
    public static Brush Brush(Color c)
    {
        var brush = new SolidColorBrush(c);
        // Freezing makes the brush read-only, so one brush can be shared by many elements and used
        // from threads other than the one that created it.
        brush.Freeze();
        return brush;
    }
}
