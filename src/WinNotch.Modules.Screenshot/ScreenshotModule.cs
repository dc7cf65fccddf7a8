/*
 * Provides screen tools for the notch host: region capture through the shell's ms-screenclip:
 * handler, a full-monitor screenshot saved as PNG and copied to the clipboard, on-screen text
 * recognition, and a color pipette with a list of recent swatches. InitializeAsync must run before
 * any action, because it stores the context and view model they all use, restores saved swatches
 * and registers the hotkeys. Text recognition starts a region capture and then polls the clipboard
 * for the resulting image before running Windows OCR. Results go to the shared view model and to
 * notifications, and clipboard writes go through a retrying helper.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using WinNotch.Core;
using WinNotch.Core.Interop;
using BitmapDecoder = Windows.Graphics.Imaging.BitmapDecoder;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;

namespace WinNotch.Modules.Screenshot;

public sealed class ScreenshotModule : INotchModule, IWidgetProvider
{
    /// <summary>
    /// The same Id is passed as ModuleId on the fullscreen screenshot notification.
    /// </summary>
    public string Id => "screenshot";
    public string DisplayName => "Screenshot";
    public string IconGlyph => "\uE722";
    public int DefaultOrder => 60;

    /// <summary>
    /// Both fields are assigned in InitializeAsync, so the views and actions must not be used
    /// before it has run.
    /// </summary>
    private IModuleContext _ctx = null!;
    private ScreenshotViewModel _vm = null!;

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    public Task InitializeAsync(IModuleContext context, CancellationToken ct)
    {
        _ctx = context;
        _vm = new ScreenshotViewModel(this);
        // The list is stored newest-first and AddSwatch inserts at the front, so it is replayed from the end.
        foreach (var c in Enumerable.Reverse(context.Settings.Get<List<string>>("colors", new List<string>())))
            AddSwatch(c, save: false);
        context.Hotkeys.Register("screenshot.region", "Screenshot: Bereich", "Ctrl+Shift+S", () => CaptureRegion());
        // The OCR task is discarded, so the hotkey returns at once and the polling loop runs on
        // without being awaited.
        context.Hotkeys.Register("screenshot.ocr", "Text am Bildschirm erkennen", "Ctrl+Shift+T", () => _ = RecognizeTextAsync());
        context.Hotkeys.Register("screenshot.pipette", "Farbpipette", "Ctrl+Shift+C", () => PickColor());
        return Task.CompletedTask;
    }

    public Task ShutdownAsync() => Task.CompletedTask;
    public FrameworkElement CreateExpandedView() => new ScreenshotView { DataContext = _vm };
    public FrameworkElement? CreateDashboardTile() => null;

    /// <summary>
    /// Only one widget is offered, and only in the Small size; CreateWidget ignores both arguments
    /// and returns the same kind of view.
    /// </summary>
    public IEnumerable<WidgetDescriptor> Widgets => new[]
    { new WidgetDescriptor("tools", "Screenshot-Werkzeuge", "\uE722", new[] { WidgetSize.Small }) };

    public FrameworkElement? CreateWidget(string widgetId, WidgetSize size) => new ScreenshotWidget { DataContext = _vm };
    public FrameworkElement? CreateSettingsView() => null;

    // --- Aktionen ------------------------------------------------------------

    internal void CaptureRegion()
    {
        _ctx.Host.Collapse();
        // UseShellExecute is required so the URI is resolved by its registered protocol handler
        // rather than started as an executable.
        try { Process.Start(new ProcessStartInfo("ms-screenclip:") { UseShellExecute = true }); }
        catch (Exception ex) { _ctx.Logger.Warn("Ausschneidetool nicht verfügbar", ex); }
    }

    internal async Task CaptureFullscreenAsync()
    {
        _ctx.Host.Collapse();
        BitmapSource shot;
        // The host stays hidden while the token is held, so the delay and the screen grab happen
        // without it; it reappears before the file is written.
        using (_ctx.Host.HideTemporarily())
        {
            await Task.Delay(320);
            var mon = NativeMethods.GetMonitor(true).Bounds;
            shot = NativeMethods.CaptureScreen(mon.Left, mon.Top, mon.Width, mon.Height);
        }

        // The time part uses hyphens because colons are not allowed in Windows file names.
        string path = Path.Combine(AppPaths.PicturesDir, $"Screenshot {DateTime.Now:yyyy-MM-dd HH-mm-ss}.png");
        try
        {
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(shot));
            await using var fs = File.Create(path);
            enc.Save(fs);
        }
        catch (Exception ex) { _ctx.Logger.Warn("Screenshot nicht speicherbar", ex); path = ""; }
        var copied = TrySetClipboard(() => Clipboard.SetImage(shot));

        _vm.LastImage = shot;
        _vm.LastPath = path.Length > 0 ? path : null;
        _vm.LastInfo = $"{shot.PixelWidth} × {shot.PixelHeight} · {DateTime.Now:HH:mm:ss}";
        _ctx.Notifications.Show(new NotchNotification
        {
            Title = copied ? "Screenshot in der Zwischenablage" : "Screenshot aufgenommen",
            Message = path.Length > 0 ? Path.GetFileName(path) : "Speichern fehlgeschlagen",
            Image = shot,
            Glyph = "\uE722",
            Accent = Palette.Blue,
            Sound = NotificationSound.None,
            Duration = TimeSpan.FromSeconds(4),
            ModuleId = Id,
        });
    }

    internal async Task RecognizeTextAsync()
    {
        // The sequence number is read before the snipping tool starts, so any clipboard change
        // made after that point counts as a new capture.
        uint before = GetClipboardSequenceNumber();
        CaptureRegion();
        _vm.Status = "Bereich auswählen …";

        BitmapSource? image = null;
        var until = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < until)
        {
            await Task.Delay(300);
            // A change that holds no image, such as copied text, is ignored and polling goes on
            // until the 60-second limit.
            if (GetClipboardSequenceNumber() != before)
            {
                // Clipboard access can throw while another process holds it; the error is
                // swallowed and the next 300 ms tick tries again.
                try { if (Clipboard.ContainsImage()) image = Clipboard.GetImage(); } catch { }
                if (image != null) break;
            }
        }
        // On timeout the method clears the status and returns without a notification.
        if (image == null) { _vm.Status = ""; return; }

        try
        {
            string text = await OcrAsync(image);
            _vm.OcrText = text;
            _vm.Status = "";
            if (string.IsNullOrWhiteSpace(text))
            {
                Notify("Kein Text erkannt", null, "\uE7BA", Palette.Orange);
                return;
            }
            var copied = TrySetClipboard(() => Clipboard.SetText(text));
            // OcrAsync joins lines with Environment.NewLine, so this turns them back into spaces
            // for a one-line preview; e.g. a 100-character result shows its first 80 characters
            // plus " …".
            string shortText = text.Replace(Environment.NewLine, " ");
            Notify(copied ? "Text in der Zwischenablage" : "Text erkannt",
                shortText.Length > 80 ? shortText[..80] + " …" : shortText, "\uE8D2", Palette.Blue);
        }
        catch (Exception ex)
        {
            _ctx.Logger.Warn("OCR fehlgeschlagen", ex);
            _vm.Status = "";
            Notify("Texterkennung nicht verfügbar",
                "Eventuell fehlt ein Windows-Sprachpaket mit OCR.", "\uE7BA", Palette.Orange);
        }
    }

    private static async Task<string> OcrAsync(BitmapSource image)
    {
        // TryCreateFromUserProfileLanguages returns null when none of the user's profile languages
        // has an OCR engine; the exception raised here reaches the catch in RecognizeTextAsync and
        // becomes the "not available" notification.
        var engine = OcrEngine.TryCreateFromUserProfileLanguages()
                     ?? throw new InvalidOperationException("Keine OCR-Sprache installiert.");
        // The WPF bitmap is turned into a PNG in memory so the WinRT decoder can read it and
        // produce a SoftwareBitmap.
        var ms = new MemoryStream();
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(image));
        enc.Save(ms);
        ms.Position = 0;
        using IRandomAccessStream stream = ms.AsRandomAccessStream();
        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
        using SoftwareBitmap bmp = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        OcrResult result = await engine.RecognizeAsync(bmp);
        return string.Join(Environment.NewLine, result.Lines.Select(l => l.Text)).Trim();
    }

    internal void PickColor()
    {
        _ctx.Host.Collapse();
        var hide = _ctx.Host.HideTemporarily();
        Application.Current.Dispatcher.BeginInvoke(async () =>
        {
            await Task.Delay(300); // Notch-Rückzug abwarten
            Color? picked = null;
            try
            {
                var pipette = new PipetteWindow();
                // Setting hide to null after disposing means the finally block disposes the token
                // only if the window constructor threw first, so it is disposed exactly once.
                hide.Dispose();
                hide = null;
                if (pipette.ShowDialog() == true) picked = pipette.Result;
            }
            catch (Exception ex) { _ctx.Logger.Warn("Pipette fehlgeschlagen", ex); }
            finally { hide?.Dispose(); }
            if (picked is not { } c) return;

            // Alpha is dropped; e.g. R=255, G=128, B=0 gives "#FF8000".
            string hex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            var copied = TrySetClipboard(() => Clipboard.SetText(hex));
            AddSwatch(hex, save: true);
            _ctx.Notifications.Show(new NotchNotification
            {
                Title = copied ? hex + " kopiert" : hex,
                Message = $"RGB {c.R}, {c.G}, {c.B}",
                Glyph = "\uE790",
                Accent = c,
                Sound = NotificationSound.None,
                Duration = TimeSpan.FromSeconds(3),
            });
        });
    }

    private void AddSwatch(string hex, bool save)
    {
        try
        {
            // An unparsable string throws here and the empty catch skips it, so a bad saved entry
            // is dropped silently while restoring.
            var color = (Color)ColorConverter.ConvertFromString(hex)!;
            // Matching is by exact string, so re-picking a color moves its swatch to the front
            // instead of adding a second one.
            var existing = _vm.Colors.FirstOrDefault(x => x.Hex == hex);
            if (existing != null) _vm.Colors.Remove(existing);
            _vm.Colors.Insert(0, new ColorSwatch(hex, $"{color.R}, {color.G}, {color.B}", Palette.Brush(color)));
            while (_vm.Colors.Count > 10) _vm.Colors.RemoveAt(_vm.Colors.Count - 1);
            // Only new picks are saved; restoring at startup passes save: false so it does not
            // rewrite the settings it is reading.
            if (save)
                _ctx.Settings.Set("colors", _vm.Colors.Select(x => x.Hex).ToList());
        }
        catch { }
    }

    private void Notify(string title, string? message, string glyph, Color accent)
        => _ctx.Notifications.Show(new NotchNotification
        {
            Title = title, Message = message, Glyph = glyph, Accent = accent,
            Sound = NotificationSound.None, Duration = TimeSpan.FromSeconds(4),
        });

    /// <summary>Zwischenablage gegen fremde Sperren (Win+V, Tastaturmanager) schreiben.</summary>
    internal static bool TrySetClipboard(Action set)
    {
        // This makes five attempts, each failure followed by 60 ms of blocking sleep, so the worst
        // case is about 300 ms. If the last attempt fails, false tells the caller.
        for (int i = 0; i < 5; i++)
        {
            try { set(); return true; }
            catch (COMException) { Thread.Sleep(60); }
        }
        return false;
    }
}
