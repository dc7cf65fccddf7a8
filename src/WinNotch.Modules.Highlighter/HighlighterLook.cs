/*
 * An immutable record of the highlight settings, plus the fixed colors HaloWindow.Ripple picks for
 * left and right click rings.
 */
using System.Windows.Media;

namespace WinNotch.Modules.Highlighter;

/// <summary>Optik der Cursor-Hervorhebung.</summary>
public sealed record HighlighterLook(HighlightStyle Style, Color Color, double Radius, bool Clicks, bool HideWhenIdle, double Dim)
{
    /// <summary>Linksklick orange, Rechtsklick blau.</summary>
    public static readonly Color LeftClick = Color.FromRgb(0xFF, 0x9F, 0x0A);
    public static readonly Color RightClick = Color.FromRgb(0x0A, 0x84, 0xFF);
}
