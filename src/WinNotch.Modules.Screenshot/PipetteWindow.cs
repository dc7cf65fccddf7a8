/*
 * Snapshots one monitor into a BGRA byte buffer when the window is built, then shows that frozen
 * image full-screen, so later changes on screen are not seen. A loupe follows the cursor, showing
 * a magnified patch of the snapshot with the centre pixel's hex and RGB values. CursorPixel,
 * PixelAtCursor and Update all read the shared _pixels and _stride. A click stores the colour in
 * Result before setting DialogResult true, and Escape sets it false; WPF only allows setting
 * DialogResult on a window opened with ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using WinNotch.Core.Interop;

namespace WinNotch.Modules.Screenshot;

/// <summary>
/// Covers the monitor with a screenshot of it and shows a pixel magnifier under the cursor.
/// A click returns the colour beneath the cursor; Escape aborts.
/// </summary>
public sealed class PipetteWindow : Window
{
    /// <summary>
    /// Zoom / 2 is 5, so the patch covers cursor-5 to cursor+5 and is drawn 11 × 12 = 132 units
    /// square.
    /// </summary>
    private const int Zoom = 11; // patch size in source pixels, odd so there is a centre
    /// <summary>
    /// The crosshair is Scale + 2 = 14 units, centred at 66 of 132, so it spans 59 to 73 and frames
    /// the centre cell (60 to 72) with a 1-unit margin.
    /// </summary>
    private const int Scale = 12; // rendered size of one source pixel
    private const uint SwpShowWindow = 0x0040;

    private readonly NativeMethods.RECT _bounds;
    /// <summary>
    /// The index is relative to the monitor's top-left corner: (y - Top) * _stride + (x - Left) *
    /// 4.
    /// </summary>
    private readonly byte[] _pixels; // BGRA, desktop coordinates
    private readonly int _stride;
    private readonly WriteableBitmap _loupeBitmap = new(Zoom, Zoom, 96, 96, PixelFormats.Bgra32, null);
    private readonly Canvas _canvas = new();
    private readonly Border _loupe;
    private readonly TextBlock _label;
    private readonly Border _swatch;

    public Color? Result { get; private set; }

    public PipetteWindow()
    {
        var (bounds, _) = NativeMethods.GetMonitor(true);
        _bounds = bounds;
        var captured = NativeMethods.CaptureScreen(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
        // Converting to Bgra32 gives every pixel 4 bytes, so the stride is width * 4 and each
        // lookup is plain byte arithmetic on the buffer rather than a bitmap read.
        var bgra = new FormatConvertedBitmap(captured, PixelFormats.Bgra32, null, 0);
        _stride = bounds.Width * 4;
        _pixels = new byte[_stride * bounds.Height];
        bgra.CopyPixels(_pixels, _stride, 0);

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Cursor = Cursors.Cross;
        Background = Brushes.Black;

        var screenshot = new Image { Source = bgra, Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(screenshot, BitmapScalingMode.NearestNeighbor);

        // The nearest-neighbour mode on this image keeps each source pixel a sharp 12-unit block
        // instead of a blur.
        var magnifier = new Image { Source = _loupeBitmap, Width = Zoom * Scale, Height = Zoom * Scale, Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(magnifier, BitmapScalingMode.NearestNeighbor);

        var crosshair = new Rectangle
        {
            Width = Scale + 2,
            Height = Scale + 2,
            Stroke = Brushes.White,
            StrokeThickness = 2,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        _swatch = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9), BorderBrush = Brushes.White, BorderThickness = new Thickness(1.5) };
        _label = new TextBlock { Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 0, 0, 0), FontFamily = new FontFamily("Cascadia Mono, Consolas"), VerticalAlignment = VerticalAlignment.Center };

        var stack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 8, 10, 8) };
        stack.Children.Add(_swatch);
        stack.Children.Add(_label);

        _loupe = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(20, 20, 20)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(96, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(15),
            Child = new StackPanel
            {
                Children =
                {
                    new Border { CornerRadius = new CornerRadius(14, 14, 0, 0), ClipToBounds = true, Child = new Grid { Children = { magnifier, crosshair } } },
                    stack,
                },
            },
            IsHitTestVisible = false,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 20, ShadowDepth = 4, Opacity = 0.6 },
        };

        var hint = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(224, 0, 0, 0)),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14, 6, 14, 6),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 40),
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = "Klicken übernimmt die Farbe · Esc bricht ab",
                Foreground = Brushes.White,
                FontSize = 13,
            },
        };

        _canvas.Children.Add(_loupe);

        // Children stack in order: screenshot at the bottom, the loupe canvas above it, the hint
        // on top.
        Content = new Grid { Children = { screenshot, _canvas, hint } };

        // Once the HWND exists, SetWindowPos puts the window over the exact captured rectangle, in
        // the same pixel coordinates as the capture.
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            NativeMethods.SetWindowPos(
                handle, NativeMethods.HWND_TOPMOST,
                bounds.Left, bounds.Top, bounds.Width, bounds.Height,
                SwpShowWindow);
        };

        Loaded += (_, _) =>
        {
            // Focus is needed so KeyDown receives Escape; Update draws the loupe before the first
            // mouse move.
            Activate();
            Focus();
            Update();
        };

        MouseMove += (_, _) => Update();
        MouseLeftButtonDown += (_, _) =>
        {
            // Result must be set first, because setting DialogResult closes the window.
            Result = PixelAtCursor();
            DialogResult = true;
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
            }
        };
    }

    private (int X, int Y) CursorPixel()
    {
        NativeMethods.GetCursorPos(out var point);
        // GetCursorPos returns screen pixels. With Left = 1920 and the cursor at x = 1900 on
        // another monitor, 1900 - 1920 = -20 is clamped to 0, so the lookup never leaves the
        // buffer.
        var x = Math.Clamp(point.X - _bounds.Left, 0, _bounds.Width - 1);
        var y = Math.Clamp(point.Y - _bounds.Top, 0, _bounds.Height - 1);
        return (x, y);
    }

    private Color PixelAtCursor()
    {
        var (x, y) = CursorPixel();
        var offset = y * _stride + x * 4;
        // Bytes are stored B, G, R, A, so red is at +2. For x = 3, y = 2 and width 1920, the
        // offset is 2 * 7680 + 12 = 15372.
        return Color.FromRgb(_pixels[offset + 2], _pixels[offset + 1], _pixels[offset]);
    }

    private void Update()
    {
        var (cursorX, cursorY) = CursorPixel();

        // Magnifier: a Zoom×Zoom patch centred on the cursor; the image scales it up
        // with nearest-neighbour sampling.
        var patch = new byte[Zoom * Zoom * 4];
        for (var row = 0; row < Zoom; row++)
        {
            for (var column = 0; column < Zoom; column++)
            {
                // Near an edge the clamp repeats border pixels. At cursorX = 0, columns 0 to 5 all
                // read source column 0.
                var sourceX = Math.Clamp(cursorX + column - Zoom / 2, 0, _bounds.Width - 1);
                var sourceY = Math.Clamp(cursorY + row - Zoom / 2, 0, _bounds.Height - 1);
                var source = sourceY * _stride + sourceX * 4;
                var destination = (row * Zoom + column) * 4;
                patch[destination] = _pixels[source];
                patch[destination + 1] = _pixels[source + 1];
                patch[destination + 2] = _pixels[source + 2];
                // Alpha is forced to 255 so the patch is opaque whatever alpha the capture held.
                patch[destination + 3] = 255;
            }
        }
        // The row stride of the patch is Zoom * 4 = 44 bytes.
        _loupeBitmap.WritePixels(new Int32Rect(0, 0, Zoom, Zoom), patch, Zoom * 4, 0);

        var colour = PixelAtCursor();
        _swatch.Background = new SolidColorBrush(colour);
        // For the colour (255, 128, 0) this shows "#FF8000   255, 128, 0".
        _label.Text = $"#{colour.R:X2}{colour.G:X2}{colour.B:X2}   {colour.R}, {colour.G}, {colour.B}";

        // Offset the loupe from the cursor and keep it inside the window.
        var mouse = Mouse.GetPosition(this);
        // Measuring with unlimited space gives the loupe's natural size, which is needed to test
        // overflow before placing it.
        _loupe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = _loupe.DesiredSize;
        var left = mouse.X + 24;
        var top = mouse.Y + 24;
        // The loupe flips to the other side of the cursor when it would overflow. With ActualWidth
        // 1920, mouse.X 1850 and a width of 160, 1874 + 160 exceeds 1920, so left becomes 1850 -
        // 24 - 160 = 1666.
        if (left + size.Width > ActualWidth)
        {
            left = mouse.X - 24 - size.Width;
        }

        if (top + size.Height > ActualHeight)
        {
            top = mouse.Y - 24 - size.Height;
        }

        Canvas.SetLeft(_loupe, left);
        Canvas.SetTop(_loupe, top);
    }
}
