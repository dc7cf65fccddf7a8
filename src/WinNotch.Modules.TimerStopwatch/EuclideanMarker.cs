using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WinNotch.Modules.TimerStopwatch;

/// <summary>
/// Small ring marker shown in place of an empty timer name: a Euclidean rhythm of dots
/// (hits spread as evenly as possible over the steps), drawn in <see cref="Control.Foreground"/>.
/// </summary>
public sealed class EuclideanMarker : Control
{
    public static readonly DependencyProperty TypeProperty = DependencyProperty.Register(
        nameof(Type), typeof(string), typeof(EuclideanMarker),
        new FrameworkPropertyMetadata("Countdown", FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Marker kind; "Countdown" = 3 hits over 8 steps.</summary>
    public string Type
    {
        get => (string)GetValue(TypeProperty);
        set => SetValue(TypeProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var (hits, steps) = Type == "Countdown" ? (3, 8) : (1, 4);
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0) return;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var dot = size / 8;
        var radius = size / 2 - dot;
        for (var i = 0; i < steps; i++)
        {
            // Euclidean rhythm in modulo form: E(3,8) hits steps 0, 3 and 6.
            var hit = (i * hits) % steps < hits;
            var angle = 2 * Math.PI * i / steps - Math.PI / 2;
            var p = new Point(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
            dc.PushOpacity(hit ? 1 : 0.3);
            dc.DrawEllipse(Foreground, null, p, hit ? dot : dot * 0.6, hit ? dot : dot * 0.6);
            dc.Pop();
        }
    }
}
