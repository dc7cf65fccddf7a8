using System.Windows;
using System.Windows.Media;

namespace WinNotch.Modules.Screenshot;

/// <summary>A colour entry in the picker's history panel.</summary>
public sealed record ColorSwatch(string Hex, string Rgb, Brush Brush);
