/*
 * Shows the cursor halo in a borderless, transparent, topmost window that takes no focus and lets
 * input fall through, positioned in physical pixels around the cursor. Apply sizes the window and
 * centers the halo ellipse in it. MoveTo stores the latest cursor point, moves the window and
 * shifts running ripples so they stay where they began. Ripple adds a short expanding, fading ring
 * at that stored point, and SetVisible fades only the halo. Until OnSourceInitialized has the
 * window handle, MoveTo only stores the point.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using WinNotch.Core.Interop;

namespace WinNotch.Modules.Highlighter;

/// <summary>Durchklickbares, nicht aktivierendes Fenster mit dem Cursor-Halo, das dem Mauszeiger folgt.</summary>
internal sealed class HaloWindow : Window
{
    private readonly Canvas _canvas;
    private readonly Ellipse _halo; // Kind der Canvas; SetVisible animiert dessen Opacity
    /// <summary>
    /// One entry per running ripple: its ring, its translation and the cursor point it started at.
    /// The entry is removed when the ring's fade completes.
    /// </summary>
    private readonly List<(Ellipse Ring, TranslateTransform Move, int CursorX, int CursorY)> _ripples = new();
    /// <summary>
    /// Zero until OnSourceInitialized runs, and MoveTo checks for that.
    /// </summary>
    private nint _hwnd;
    /// <summary>
    /// The last point passed to MoveTo, in physical pixels, which Ripple records as a new ring's
    /// origin.
    /// </summary>
    private int _cursorX, _cursorY;
    private bool _visible = true;

    public HaloWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        Focusable = false;
        IsHitTestVisible = false;
        Left = Top = -20000; // wird beim ersten MoveTo platziert
        Title = "Dranotra Notch Highlighter";

        _canvas = new Canvas();
        _halo = new Ellipse { IsHitTestVisible = false };
        _canvas.Children.Add(_halo);
        Content = _canvas;
    }

    public bool HasRipples => _ripples.Count > 0;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The handle exists only from this point on, so the extended styles are set here and not
        // in the constructor.
        _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        long ex = NativeMethods.GetExStyle(_hwnd);
        NativeMethods.SetExStyle(_hwnd, ex
            | NativeMethods.WS_EX_TOOLWINDOW   // nicht in Alt+Tab/Taskleiste
            | NativeMethods.WS_EX_NOACTIVATE
            | NativeMethods.WS_EX_LAYERED      // für LayeredWindow-Attribute
            | NativeMethods.WS_EX_TRANSPARENT); // Maus UND Touch fallen durch
    }

    /// <summary>
    /// Physical pixels per device-independent unit on the window's monitor, for example 1.5 at 144
    /// DPI.
    /// </summary>
    private double Scale => VisualTreeHelper.GetDpi(this).DpiScaleX;

    /// <summary>Halo-Darstellung (Stil + Größe) setzen – Fenster wird passend zur Glow-Reichweite.</summary>
    public void Apply(HighlighterLook look)
    {
        // For example, radius 60 gives max(220, 228) = 228 units, so the 120-unit halo sits 54
        // units in from each side.
        double win = OverlayMath.WindowSize(look.Radius);
        _canvas.Width = _canvas.Height = Height = Width = win;
        double d = look.Radius * 2;
        _halo.Width = _halo.Height = d;
        Canvas.SetLeft(_halo, (win - d) / 2);
        Canvas.SetTop(_halo, (win - d) / 2);
        (_halo.Fill, _halo.Stroke, _halo.StrokeThickness) = BrushesFor(look.Style, look.Color);
    }

    /// <summary>Brush-Rezepte: Ring = leichte Füllung + starker Rand (4px), Spotlight =
    /// Rand 2.5px, Glow = radialer Verlauf bis ganz transparent.</summary>
    internal static (Brush? Fill, Brush? Stroke, double StrokeThickness) BrushesFor(HighlightStyle style, Color c) => style switch
    {
        HighlightStyle.Ring => (Frozen(new SolidColorBrush(Color.FromArgb(38, c.R, c.G, c.B))),
                                Frozen(new SolidColorBrush(Color.FromArgb(230, c.R, c.G, c.B))), 4),
        HighlightStyle.Glow => (Glow(c), null, 0),
        _ => (null, Frozen(new SolidColorBrush(Color.FromArgb(176, c.R, c.G, c.B))), 2.5),
    };

    private static Brush Glow(Color c)
    {
        var g = new RadialGradientBrush();
        g.GradientStops.Add(new GradientStop(Color.FromArgb(128, c.R, c.G, c.B), 0));
        g.GradientStops.Add(new GradientStop(Color.FromArgb(85, c.R, c.G, c.B), 0.6));
        g.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1));
        return Frozen(g);
    }

    private static Brush Frozen(Brush b) { b.Freeze(); return b; }

    /// <summary>Fenster in physischen Koordinaten um den Cursorpunkt zentrieren.</summary>
    public void MoveTo(int x, int y)
    {
        _cursorX = x;
        _cursorY = y;
        if (_hwnd == nint.Zero) return;
        double scale = Scale;
        // Width is in device-independent units, but SetWindowPos needs pixels: 228 × 1.5 gives 342
        // px, so the top-left lands 171 px up and left of the cursor.
        int size = (int)Math.Round(Width * scale);
        var (left, top) = OverlayMath.CenterOn(x, y, size, size);
        // SWP_NOSIZE keeps the size WPF set, and HWND_TOPMOST reasserts the z-order on every move.
        NativeMethods.SetWindowPos(_hwnd, NativeMethods.HWND_TOPMOST, left, top, 0, 0,
            NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);
        // bereits laufende Wellen mitführen (sie starteten an der alten Position)
        foreach (var r in _ripples)
        {
            // The window is now centered on the new point, so each ring shifts back by the
            // cursor's travel in units. A ring started at (500,300) with the cursor now at
            // (530,300) and scale 1.5 gets X = -20.
            r.Move.X = ((r.CursorX - x) / scale);
            r.Move.Y = ((r.CursorY - y) / scale);
        }
    }

    /// <summary>Echo-Ring am Klickort: expandiert und blendet aus.</summary>
    public void Ripple(ClickKind kind, double radius)
    {
        var c = kind == ClickKind.Left ? HighlighterLook.LeftClick : HighlighterLook.RightClick;
        // The diameter is 1.3 × radius but at least 36, so radius 20 gives 36 and radius 60 gives
        // 78. The scale animation then grows the ring from 0.3 to 1.45 times that.
        double diameter = Math.Max(36, radius * 1.3);
        var scale = new ScaleTransform(0.3, 0.3);
        var move = new TranslateTransform();
        // Scale comes before translation, so the ring grows around its own center and the offset
        // set by MoveTo is not scaled.
        var group = new TransformGroup();
        group.Children.Add(scale);
        group.Children.Add(move);
        var ring = new Ellipse
        {
            Width = diameter, Height = diameter,
            Stroke = new SolidColorBrush(c), StrokeThickness = 3.5,
            Fill = new SolidColorBrush(Color.FromArgb(48, c.R, c.G, c.B)),
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = group,
            IsHitTestVisible = false,
        };
        // The ring is centered in a window that is centered on the cursor, so it starts at the
        // cursor point.
        Canvas.SetLeft(ring, (Width - diameter) / 2);
        Canvas.SetTop(ring, (Height - diameter) / 2);
        _canvas.Children.Add(ring);
        // The Completed handler captures this same tuple, and Remove finds it by value equality.
        var entry = (ring, move, _cursorX, _cursorY);
        _ripples.Add(entry);

        var dur = TimeSpan.FromMilliseconds(480);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.3, 1.45, dur) { EasingFunction = ease });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.3, 1.45, dur) { EasingFunction = ease });
        var fade = new DoubleAnimation(1, 0, dur);
        // Cleanup is tied to the fade, which has the same 480 ms duration as both scale
        // animations.
        fade.Completed += (_, _) => { _canvas.Children.Remove(ring); _ripples.Remove(entry); };
        ring.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>Idle-Fade: Halo bei Inaktivität sanft ausblenden (Ripples laufen weiter).</summary>
    public void SetVisible(bool visible)
    {
        // A repeated value returns early so a fade already running is not restarted.
        if (visible == _visible) return;
        _visible = visible;
        // With only a target value the animation starts from the current opacity. Fading in takes
        // 120 ms and fading out takes 400 ms.
        _halo.BeginAnimation(OpacityProperty,
            new DoubleAnimation(visible ? 1 : 0, TimeSpan.FromMilliseconds(visible ? 120 : 400)));
    }
}
