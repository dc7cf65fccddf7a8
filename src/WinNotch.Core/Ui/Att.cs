/*
 * Provides an inherited attached CornerRadius, so a value set once on a container reaches the
 * styled controls inside it.
 */
using System.Windows;

namespace WinNotch.Core.Ui;

/// <summary>Angehängte Eigenschaften für die gemeinsamen Stile.</summary>
public static class Att
{
    /// <summary>Eckenradius, den die Vorlage von Btn.Base übernimmt.</summary>
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.RegisterAttached(
        "CornerRadius", typeof(CornerRadius), typeof(Att),
        new FrameworkPropertyMetadata(new CornerRadius(10), FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Returns the value set on d directly or inherited from an ancestor, otherwise the default of
    /// 10 on every side.
    /// </summary>
    public static CornerRadius GetCornerRadius(DependencyObject d) => (CornerRadius)d.GetValue(CornerRadiusProperty);
    public static void SetCornerRadius(DependencyObject d, CornerRadius value) => d.SetValue(CornerRadiusProperty, value);
}
