using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace WinNotch.Modules.Highlighter;

public partial class HighlighterView : UserControl
{
    // The stage mocks the *desktop underneath* on a small card, so the real
    // radius lands at this factor.
    const double PreviewScale = 0.6;

    // Cursor arrow drawn over the spot.
    static readonly Geometry Arrow = Geometry.Parse(
        "M0,0 L0,17 L4.5,13 L7.5,20 L10,19 L7,12 L12.5,12 Z");

    readonly HighlighterViewModel _vm;
    readonly DispatcherTimer _rippleTimer;

    public HighlighterView(HighlighterViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;

        // Loops a sample ripple so the click toggle has a live preview.
        _rippleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.8) };

        // Redraw on any view-model property change, so reloading the
        // persisted look is reflected too.
        PropertyChangedEventHandler onChange = (_, _) => Draw();
        // Unsubscribe first so repeated Loaded events never attach the handler twice.
        Loaded += (_, _) => { vm.PropertyChanged -= onChange; vm.PropertyChanged += onChange; _rippleTimer.Start(); Draw(); };
        Unloaded += (_, _) => { vm.PropertyChanged -= onChange; _rippleTimer.Stop(); };
        Stage.SizeChanged += (_, _) => Draw();

        // Skips ticks while the card is hidden so no rings pile up off screen.
        _rippleTimer.Tick += (_, _) => { if (_vm.Clicks && IsVisible) Ripple(); };
    }

    /// <summary>
    /// Slightly off-centre so the arrow drawn down-right of the tip still fits on the card.
    /// </summary>
    Point Center => new(Stage.ActualWidth * 0.46, Stage.ActualHeight * 0.48);

    void Draw()
    {
        Scene.Children.Clear();
        // Before layout the stage has zero width; drawing then would build a zero-sized dim
        // rectangle.
        if (Stage.ActualWidth <= 0) return;

        var c = Center;
        // Clamped like the overlay so the preview matches what is actually drawn, then shrunk to
        // card scale.
        var radius = OverlayMath.ClampRadius(_vm.Radius) * PreviewScale;

        // Spotlight: the desktop is dimmed everywhere *but* the spot — a
        // rectangle with the spot cut out, mirroring the overlay's real region.
        if (_vm.Style == HighlightStyle.Spotlight)
        {
            var holed = new Path
            {
                Fill = Brushes.Black,
                Opacity = OverlayMath.ClampDim(_vm.Dim),
                Data = new CombinedGeometry(GeometryCombineMode.Exclude,
                    new RectangleGeometry(new Rect(0, 0, Stage.ActualWidth, Stage.ActualHeight)),
                    new EllipseGeometry(c, radius, radius)),
            };
            Scene.Children.Add(holed);
        }

        var (fill, stroke, strokeW) = HaloWindow.BrushesFor(_vm.Style, _vm.Color);
        var dot = new Ellipse
        {
            Width = radius * 2, Height = radius * 2,
            Fill = fill, Stroke = stroke,
            StrokeThickness = strokeW * PreviewScale,
        };
        Canvas.SetLeft(dot, c.X - radius);
        Canvas.SetTop(dot, c.Y - radius);
        Scene.Children.Add(dot);

        // The cursor arrow with its tip at the spot's centre.
        var arrow = new Path { Data = Arrow, Fill = Brushes.White, Stroke = Brushes.Black, StrokeThickness = 1 };
        // The arrow geometry has its tip at 0,0, so placing it at the centre puts the tip on the
        // spot.
        Canvas.SetLeft(arrow, c.X);
        Canvas.SetTop(arrow, c.Y);
        Scene.Children.Add(arrow);
    }

    void Ripple()
    {
        var c = Center;
        // At least 36 so small radii still give a visible ring; e.g. radius 40 gives 52 × 0.6 =
        // 31.2.
        double d = Math.Max(36, _vm.Radius * 1.3) * PreviewScale;
        var color = HighlighterLook.LeftClick;
        var ring = new Ellipse
        {
            Width = d, Height = d,
            Stroke = new SolidColorBrush(color), StrokeThickness = 2.5,
            Fill = new SolidColorBrush(Color.FromArgb(48, color.R, color.G, color.B)),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(0.3, 0.3),
        };
        Canvas.SetLeft(ring, c.X - d / 2);
        Canvas.SetTop(ring, c.Y - d / 2);
        // The arrow is the last child Draw adds, so inserting before it keeps the ring underneath;
        // Max guards an empty scene.
        Scene.Children.Insert(Math.Max(0, Scene.Children.Count - 1), ring);   // under the arrow

        var t = TimeSpan.FromMilliseconds(480);
        var grow = new CubicEase { EasingMode = EasingMode.EaseOut };
        ((ScaleTransform)ring.RenderTransform).BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.3, 1.45, t) { EasingFunction = grow });
        ((ScaleTransform)ring.RenderTransform).BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.3, 1.45, t) { EasingFunction = grow });
        var fade = new DoubleAnimation(1, 0, t);
        // The ring removes itself once faded, so children do not accumulate; a Draw in between
        // clears it sooner.
        fade.Completed += (_, _) => Scene.Children.Remove(ring);
        ring.BeginAnimation(OpacityProperty, fade);
    }
}
