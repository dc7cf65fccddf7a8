/*
 * Renders a weather symbol chosen by the bound Code and IsDay values, and maps a code to a German
 * label. OnRender centres a square on the smaller side and scales it so that all drawing uses
 * 64×64 units. It then dispatches on Code to the Sun, Moon and Cloud helpers and to inline rain,
 * snow, fog and bolt strokes. Changing either property triggers a re-render. Brushes and pens are
 * static and frozen, so every instance shares them, while geometries are rebuilt on each render.
 */
using System.Windows;
using System.Windows.Media;

namespace WinNotch.Modules.Weather;

/// <summary>
/// Draws a weather symbol (sun / moon / cloud / rain / snow / storm / fog)
/// on a 64‑unit canvas at any size, from binding values. Colours:
/// solar gradient #FFE04D→#FFA31A, amber rays #FFC82E, lunar #F4F1E6→#B9BED0,
/// cloud gradient #FFFFFF→#C9D0DC, dark cloud #A9B1BE→#6E7786, rain #4FB8FF,
/// fog #C8CED8 at 0.82 alpha. A crescent moon is the outer circle minus an
/// upper‑right circle.
/// </summary>
public sealed class WeatherIcon : FrameworkElement
{
    /// <summary>
    /// Defaults to 0, which draws the clear-sky sun or moon.
    /// </summary>
    public static readonly DependencyProperty CodeProperty =
        DependencyProperty.Register(nameof(Code), typeof(int), typeof(WeatherIcon),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Defaults to true, so an element whose IsDay is never set draws the day variant.
    /// </summary>
    public static readonly DependencyProperty IsDayProperty =
        DependencyProperty.Register(nameof(IsDay), typeof(bool), typeof(WeatherIcon),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    public int Code { get => (int)GetValue(CodeProperty); set => SetValue(CodeProperty, value); }
    public bool IsDay { get => (bool)GetValue(IsDayProperty); set => SetValue(IsDayProperty, value); }

    /// <summary>Frozen shared brushes / pens – freezing makes re-rendering
    /// cheap and thread-safe.</summary>
    private static Brush Frozen(Brush b) { b.Freeze(); return b; }

    /// <summary>
    /// Round caps give the sun rays, rain drops and fog lines soft ends.
    /// </summary>
    private static Pen FrozenPen(Brush b, double w)
    {
        var p = new Pen(b, w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        p.Freeze();
        return p;
    }

    private static readonly Brush SunFill = Frozen(new RadialGradientBrush(
        Color.FromRgb(0xFF, 0xE0, 0x4D), Color.FromRgb(0xFF, 0xA3, 0x1A)));
    private static readonly Pen SunRay = FrozenPen(new SolidColorBrush(Color.FromRgb(0xFF, 0xC8, 0x2E)), 3.2);
    private static readonly Brush MoonFill = Frozen(new LinearGradientBrush(
        Color.FromRgb(0xF4, 0xF1, 0xE6), Color.FromRgb(0xB9, 0xBE, 0xD0), 45));
    private static readonly Brush CloudLight = Frozen(new LinearGradientBrush(
        Color.FromRgb(0xFF, 0xFF, 0xFF), Color.FromRgb(0xC9, 0xD0, 0xDC), 90));
    private static readonly Brush CloudDark = Frozen(new LinearGradientBrush(
        Color.FromRgb(0xA9, 0xB1, 0xBE), Color.FromRgb(0x6E, 0x77, 0x86), 90));
    private static readonly Pen DropPen = FrozenPen(new SolidColorBrush(Color.FromRgb(0x4F, 0xB8, 0xFF)), 3);
    private static readonly Brush Snow = Frozen(new SolidColorBrush(Colors.White));
    private static readonly Brush Bolt = Frozen(new LinearGradientBrush(
        Color.FromRgb(0xFF, 0xE6, 0x5C), Color.FromRgb(0xFF, 0xA8, 0x00), 90));
    private static readonly Pen FogPen = FrozenPen(
        new SolidColorBrush(Color.FromArgb(0xD0, 0xC8, 0xCE, 0xD8)), 3.4);

    protected override void OnRender(DrawingContext dc)
    {
        // Example: a 100×60 element gives s = 60, shifts x by 20 to centre the square, and scales
        // by 60/64 ≈ 0.94. A zero-sized element draws nothing.
        double s = Math.Min(ActualWidth, ActualHeight);
        if (s <= 0) return;
        dc.PushTransform(new TranslateTransform((ActualWidth - s) / 2, (ActualHeight - s) / 2));
        dc.PushTransform(new ScaleTransform(s / 64, s / 64));

        switch (Code)
        {
            case 0:
                if (IsDay) Sun(dc, 32, 32, 12); else Moon(dc, 32, 32, 15);
                break;
            case 1: case 2:
                // The sun or moon sits upper left, partly covered by a cloud shifted right and
                // down. Code 1 shrinks that cloud to 0.8 so more sky shows.
                if (IsDay) Sun(dc, 24, 24, 10); else Moon(dc, 24, 23, 12);
                Cloud(dc, 6, 8, Code == 1 ? 0.8 : 1, CloudLight);
                break;
            case 3:
                Cloud(dc, 0, 0, 1, CloudLight);
                break;
            case 45: case 48:
                Cloud(dc, 0, -6, 0.9, CloudLight);
                dc.DrawLine(FogPen, new Point(12, 48), new Point(52, 48));
                dc.DrawLine(FogPen, new Point(18, 55), new Point(46, 55));
                break;
            case >= 51 and <= 57: case >= 61 and <= 67: case >= 80 and <= 82:
                // Showers (80–82) add a small sun only by day. At night they draw just the cloud
                // and drops, with no moon.
                if (Code >= 80) { if (IsDay) Sun(dc, 22, 20, 9); }
                // Codes 65, 67 and 82 get the dark cloud, and every other rain code gets the light
                // one.
                Cloud(dc, 0, -4, 1, Code is 65 or 67 or 82 ? CloudDark : CloudLight);
                { int drops = Code is 51 or 53 or 55 or 56 or 57 ? 2 : 3;
                    // Drizzle codes draw two drops 14 units apart (x 22 and 36), and all other
                    // rain codes draw three drops 10 apart (x 22, 32, 42). Each drop slants
                    // down-left from y 50 to 58.
                    for (int i = 0; i < drops; i++)
                    {
                        double x = 22 + i * (drops == 2 ? 14 : 10);
                        dc.DrawLine(DropPen, new Point(x + 2, 50), new Point(x - 1, 58));
                    } }
                break;
            case >= 71 and <= 77 or >= 85 and <= 86:
                Cloud(dc, 0, -4, 1, CloudLight);
                for (int i = 0; i < 3; i++)
                {
                    // Flakes sit at x 22, 32 and 42, and i % 2 alternates y between 53 and 58 to
                    // give a zigzag.
                    double x = 22 + i * 10, y = 53 + i % 2 * 5;
                    dc.DrawEllipse(Snow, null, new Point(x, y), 2.6, 2.6);
                }
                break;
            // Every code from 95 upward, including 96 and 99, draws the dark cloud with the bolt.
            case >= 95:
                Cloud(dc, 0, -6, 1, CloudDark);
                var boltShape = Geometry.Parse("M 33,40 L 25,53 L 31,53 L 27,63 L 39,48 L 33,48 L 37,40 Z");
                dc.DrawGeometry(Bolt, null, boltShape);
                break;
            // Any code not matched above, such as 4, 70 or a negative value, falls back to a plain
            // light cloud.
            default:
                Cloud(dc, 0, 0, 1, CloudLight);
                break;
        }
        // Pops both pushed transforms. The early return above pushes nothing, so it needs no pop.
        dc.Pop(); dc.Pop();
    }

    private static void Sun(DrawingContext dc, double cx, double cy, double r)
    {
        // Eight rays at 45° steps run from r + 4 to r + 9 out from the centre, leaving a gap
        // before the disc drawn over them.
        for (int i = 0; i < 8; i++)
        {
            double a = i * Math.PI / 4;
            dc.DrawLine(SunRay, new Point(cx + Math.Cos(a) * (r + 4), cy + Math.Sin(a) * (r + 4)),
                new Point(cx + Math.Cos(a) * (r + 9), cy + Math.Sin(a) * (r + 9)));
        }
        dc.DrawEllipse(SunFill, null, new Point(cx, cy), r, r);
    }

    /// <summary>
    /// The cut circle is moved right by 0.55r and up by 0.35r, with radius 0.85r. For r = 15 it is
    /// centred at (40.25, 26.75) with radius 12.75, so the crescent opens to the upper right.
    /// </summary>
    private static void Moon(DrawingContext dc, double cx, double cy, double r)
    {
        // Circle minus an offset circle = crescent.
        var combo = new CombinedGeometry(GeometryCombineMode.Exclude,
            new EllipseGeometry(new Point(cx, cy), r, r),
            new EllipseGeometry(new Point(cx + r * 0.55, cy - r * 0.35), r * 0.85, r * 0.85));
        dc.DrawGeometry(MoonFill, null, combo);
    }

    /// <summary>The 64‑unit cloud hull as one GeometryGroup, scaled about (34, 40)
    /// and then translated.</summary>
    private static void Cloud(DrawingContext dc, double dx, double dy, double scale, Brush fill)
    {
        // Nonzero filling merges the three circles and the rounded base into one silhouette, with
        // no holes where they overlap.
        var cloud = new GeometryGroup { FillRule = FillRule.Nonzero };
        cloud.Children.Add(new EllipseGeometry(new Point(22, 38), 10, 10));
        cloud.Children.Add(new EllipseGeometry(new Point(34, 30), 14, 14));
        cloud.Children.Add(new EllipseGeometry(new Point(46, 38), 10, 10));
        cloud.Children.Add(new RectangleGeometry(new Rect(12, 36, 44, 12), 6, 6));
        var t = new TransformGroup();
        // Scale is added before the translation, so dx and dy move the cloud by unscaled units.
        // Scaling about (34, 40) shrinks the cloud toward that point rather than toward the
        // origin.
        t.Children.Add(new ScaleTransform(scale, scale, 34, 40));
        t.Children.Add(new TranslateTransform(dx, dy));
        cloud.Transform = t;
        dc.DrawGeometry(fill, null, cloud);
    }

    /// <summary>Human-readable description of a WMO weather code.</summary>
    public static string Describe(int code, bool isDay) => code switch
    {
        0 => isDay ? "Sonnig" : "Klar",
        1 => "Überwiegend klar",
        2 => "Teilweise bewölkt",
        3 => "Bedeckt",
        45 or 48 => "Nebel",
        51 or 53 or 55 => "Nieselregen",
        56 or 57 => "Gefrierender Niesel",
        61 => "Leichter Regen",
        63 => "Regen",
        65 => "Starker Regen",
        66 or 67 => "Gefrierender Regen",
        71 => "Leichter Schneefall",
        73 => "Schneefall",
        75 => "Starker Schneefall",
        77 => "Schneegriesel",
        80 => "Regenschauer",
        81 => "Kräftige Schauer",
        82 => "Heftige Schauer",
        85 or 86 => "Schneeschauer",
        95 => "Gewitter",
        96 or 99 => "Gewitter mit Hagel",
        _ => "–",
    };
}
