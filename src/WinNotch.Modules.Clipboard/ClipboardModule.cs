/*
 * Records clipboard changes into a history and writes chosen entries back. The watcher's Changed
 * event drives Capture, which reads a file list, text (with its HTML and RTF forms) or an image,
 * saves images as PNG files under the data folder and adds the entry to History. History's Changed
 * refreshes the view model and saves the whole list, and its Dropped deletes an entry's image
 * file. A foreground-window hook keeps the last outside window in _pasteTarget. Use puts an entry
 * on the clipboard, stores the new sequence number in _ownWrite so Capture skips that write,
 * collapses the notch and may send Ctrl+V to the remembered window. InitializeAsync must run
 * first, because every other member relies on the context and view model it sets.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using WinNotch.Core;
using WinNotch.Core.Interop;
using WinClipboard = System.Windows.Clipboard;

namespace WinNotch.Modules.Clipboard;

/// <summary>
/// Zwischenablage-Verlauf: zeichnet jede Kopie auf (Text, Links, Farben, Bilder, Dateien) und
/// schreibt Einträge zurück, auf Wunsch mit Strg+V ins vorige Fenster.
/// </summary>
public sealed class ClipboardModule : INotchModule, IWidgetProvider, IVisibilityAware
{
    public const string ModuleId = "clipboard";
    public const string Glyph = "\uE77F";

    public string Id => ModuleId;
    public string DisplayName => "Zwischenablage";
    public string IconGlyph => Glyph;
    public int DefaultOrder => 40;

    private IModuleContext _ctx = null!;
    private ClipboardViewModel _vm = null!;
    // One view for the module's life: the view subscribes to the view model and never lets go.
    private ClipboardView? _view;
    private readonly ClipboardWatcher _watcher = new();
    // Sequence number after our own write, so writing an entry back is not recorded again.
    private uint _ownWrite;
    // Das Fenster, das vor der Notch den Fokus hatte — Ziel für Strg+V.
    private nint _pasteTarget;
    // Held in a field: the hook calls it until UnhookWinEvent.
    private WinEventProc? _onForeground;
    private nint _foregroundHook;

    public ClipboardHistory History { get; } = new();

    private static string ImageDir => Path.Combine(AppPaths.DataDir, "clipboard");

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);

    private delegate void WinEventProc(nint hook, uint evt, nint hwnd, int idObject, int idChild, uint thread, uint time);

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module, WinEventProc proc, uint processId, uint threadId, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(nint hook);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hWnd, StringBuilder name, int max);

    /// <summary>
    /// Win32 event id raised whenever a different window comes to the foreground.
    /// </summary>
    private const uint EVENT_SYSTEM_FOREGROUND = 3;
    private const byte VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_V = 0x56;
    private const uint KEYEVENTF_KEYUP = 0x2;

    public Task InitializeAsync(IModuleContext context, CancellationToken ct)
    {
        _ctx = context;
        _vm = new ClipboardViewModel(this);
        // Created up front so ArchiveImage can write without checking; an existing folder is left
        // as it is.
        Directory.CreateDirectory(ImageDir);

        // Subscribed before Load, so any entry dropped from then on also loses its image file.
        History.Dropped += (_, e) => DeleteImage(e);
        // With no saved history (null), the module starts with an empty one.
        History.Load(context.Settings.LoadData<List<ClipEntry>>("history") ?? new List<ClipEntry>());
        // Attached after Load, so loading does not run this handler; after that, every change
        // refreshes the list and saves all items under "history".
        History.Changed += (_, _) =>
        {
            _vm.Refresh();
            context.Settings.SaveData("history", History.Items);
        };
        // The pause state is kept across restarts in the "paused" setting and is off by default.
        _vm.IsPaused = context.Settings.Get("paused", false);
        _vm.Refresh();

        _watcher.Changed += (_, _) => Capture();
        // A failed start is only reported in the status; entries already in the history can still
        // be written back by Use.
        if (!_watcher.Start()) _vm.Status = "Die Zwischenablage lässt sich nicht überwachen.";
        // Follows the foreground window, so the target is known however the notch is opened.
        RememberTarget(GetForegroundWindow());
        // With process and thread 0 the hook covers every window; flag 0 delivers the callback out
        // of context, on this thread.
        _onForeground = (_, _, hwnd, _, _, _, _) => RememberTarget(hwnd);
        _foregroundHook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, 0, _onForeground, 0, 0, 0);
        // The hotkey opens the panel with the search box focused.
        context.Hotkeys.Register("clipboard.open", "Zwischenablage-Verlauf", "Ctrl+Alt+V", () => OpenPanel(true));
        return Task.CompletedTask;
    }

    public Task ShutdownAsync()
    {
        // Stops recording, then removes the hook; _onForeground stays referenced in its field, so
        // the callback remains valid up to UnhookWinEvent.
        _watcher.Dispose();
        UnhookWinEvent(_foregroundHook);
        return Task.CompletedTask;
    }

    public FrameworkElement? CreateExpandedView() => _view ??= new ClipboardView(_vm);

    public FrameworkElement? CreateDashboardTile() => null;

    public IEnumerable<WidgetDescriptor> Widgets =>
    [
        new WidgetDescriptor("history", "Zwischenablage", Glyph, [WidgetSize.Small, WidgetSize.Medium, WidgetSize.Large]),
    ];

    /// <summary>
    /// widgetId is not checked; Widgets declares only "history", and each call builds a new widget
    /// for the requested size.
    /// </summary>
    public FrameworkElement? CreateWidget(string widgetId, WidgetSize size) => new ClipboardWidget(_vm, size);

    public FrameworkElement? CreateSettingsView() => null;

    public void OnShown()
    {
        // Auffrischen, damit „vor … Min.“ stimmt.
        _vm.Refresh();
    }

    public void OnHidden() { }

    // ---------------------------------------------------------------- Aufzeichnen

    private void Capture()
    {
        // Returns while paused, or when the sequence number still equals the one read right after
        // Use wrote, meaning the change is our own write-back; any later copy raises the number
        // and is recorded.
        if (_vm.IsPaused || GetClipboardSequenceNumber() == _ownWrite) return;
        // Read before the clipboard: the foreground app at this moment is taken as the source of
        // the copy.
        var source = ForegroundProcess();
        try
        {
            ClipEntry? entry = null;
            // The formats are checked in this order, so a copy with both files and text is stored
            // as files, and text that comes with an image is stored as text.
            if (WinClipboard.ContainsFileDropList())
            {
                var files = WinClipboard.GetFileDropList().Cast<string>().ToList();
                if (files.Count > 0) entry = ClipEntry.FromFiles(files, source);
            }
            else if (WinClipboard.ContainsText())
            {
                var text = WinClipboard.GetText();
                // Empty or whitespace-only text is not recorded; the HTML and RTF forms are kept
                // only when present.
                if (!string.IsNullOrWhiteSpace(text))
                    entry = ClipEntry.FromText(text, source,
                        WinClipboard.ContainsText(TextDataFormat.Html) ? WinClipboard.GetText(TextDataFormat.Html) : null,
                        WinClipboard.ContainsText(TextDataFormat.Rtf) ? WinClipboard.GetText(TextDataFormat.Rtf) : null);
            }
            else if (WinClipboard.ContainsImage() && WinClipboard.GetImage() is { } image)
            {
                entry = ArchiveImage(image, source);
            }
            // Nothing is added when no format matched or the content was empty.
            if (entry != null) History.Add(entry);
        }
        catch (Exception ex)
        {
            // Another process may hold the clipboard open.
            _ctx.Logger.Warn("Zwischenablage nicht lesbar", ex);
        }
    }

    /// <summary>Saves the bitmap as a PNG of its own; the hash covers the pixels.</summary>
    private static ClipEntry ArchiveImage(BitmapSource image, string source)
    {
        // Bytes per row, rounded up to whole bytes: 100 px at 32 bpp gives (3200+7)/8 = 400; 3 px
        // at 1 bpp gives (3+7)/8 = 1.
        int stride = (image.PixelWidth * image.Format.BitsPerPixel + 7) / 8;
        var pixels = new byte[stride * image.PixelHeight];
        image.CopyPixels(pixels, stride, 0);
        // The hash is computed from pixel data only, not from the encoded PNG.
        var hash = ClipClassifier.HashOf(pixels);

        // A UTC timestamp to the millisecond plus the hash, so the same picture copied twice at
        // different times gets separate files.
        var file = Path.Combine(ImageDir, $"{DateTime.UtcNow:yyyyMMdd-HHmmssfff}-{hash}.png");
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(image));
        // The stream is closed before the entry is built, so the file is complete by the time
        // History holds it.
        using (var fs = File.Create(file)) enc.Save(fs);
        return ClipEntry.FromImage(file, image.PixelWidth, image.PixelHeight, hash, source);
    }

    private void DeleteImage(ClipEntry e)
    {
        // Only image entries own a file.
        if (e.ImageFile is null) return;
        // A failed delete is only logged; the entry is still gone from the history.
        try { File.Delete(e.ImageFile); }
        catch (Exception ex) { _ctx.Logger.Warn("Archiviertes Bild nicht löschbar", ex); }
    }

    private static string ForegroundProcess()
    {
        try
        {
            // Any failure, for example a process that has already exited, gives an empty source
            // instead of aborting the capture.
            GetWindowThreadProcessId(GetForegroundWindow(), out var pid);
            using var p = Process.GetProcessById((int)pid);
            return p.ProcessName;
        }
        catch { return ""; }
    }

    /// <summary>Remembers the window unless it belongs to this app or to the taskbar.</summary>
    private void RememberTarget(nint hwnd)
    {
        // The window is kept only when its handle is non-zero, it belongs to another process, and
        // its class is not one of the taskbar classes. This means opening the notch, or clicking
        // the taskbar, keeps the last real app as the target.
        GetWindowThreadProcessId(hwnd, out var pid);
        var name = new StringBuilder(64);
        GetClassName(hwnd, name, name.Capacity);
        if (hwnd != 0 && pid != Environment.ProcessId
            && name.ToString() is not ("Shell_TrayWnd" or "Shell_SecondaryTrayWnd" or "NotifyIconOverflowWindow"))
            _pasteTarget = hwnd;
    }

    // ---------------------------------------------------------------- Aktionen

    public async void LoadThumbnail(ClipItemViewModel vm)
    {
        var file = vm.Entry.ImageFile;
        if (file is null) return;
        // The decode height is kept between 1 and 160 and is never 0, which would mean full size:
        // height 0 gives 1, 90 stays 90, and 1000 gives 160.
        int height = Math.Min(160, Math.Max(1, vm.Entry.ImageHeight));
        // Decoded on a pool thread; LoadImage freezes the result, so the UI thread can use it.
        try { vm.Thumbnail = await Task.Run(() => LoadImage(file, height)); }
        catch (Exception ex) { _ctx.Logger.Warn("Vorschaubild nicht ladbar", ex); }
    }

    /// <summary>Loads and freezes a PNG; decodeHeight 0 keeps the full size.</summary>
    private static BitmapImage LoadImage(string file, int decodeHeight)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not held open and can be
        // deleted later.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.DecodePixelHeight = decodeHeight;
        bmp.UriSource = new Uri(file);
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// plainText leaves out the HTML and RTF forms, so the target gets only the Unicode text.
    /// </summary>
    public void Use(ClipItemViewModel? item, bool paste, bool plainText = false)
    {
        if (item is null) return;
        var e = item.Entry;
        try
        {
            var data = new DataObject();
            switch (e.Kind)
            {
                case ClipKind.Image:
                    // Decode height 0 puts the image on the clipboard at full size.
                    data.SetImage(LoadImage(e.ImageFile!, 0));
                    break;
                case ClipKind.Files:
                    var files = new StringCollection();
                    // An entry without a file list writes an empty drop list.
                    files.AddRange((e.Files ?? new List<string>()).ToArray());
                    data.SetFileDropList(files);
                    break;
                default:
                    // Unicode text is always set; a null text becomes an empty string.
                    data.SetText(e.Text ?? "", TextDataFormat.UnicodeText);
                    if (!plainText && e.Html is not null) data.SetText(e.Html, TextDataFormat.Html);
                    if (!plainText && e.Rtf is not null) data.SetText(e.Rtf, TextDataFormat.Rtf);
                    break;
            }
            // copy true leaves the data on the clipboard after this process exits.
            WinClipboard.SetDataObject(data, true);
            // Read immediately after the write, so the Changed event it triggers finds an equal
            // number in Capture.
            _ownWrite = GetClipboardSequenceNumber();
        }
        catch (Exception ex)
        {
            _ctx.Logger.Warn("Zwischenablage nicht beschreibbar", ex);
            _vm.Status = "Die Zwischenablage ist gerade belegt – bitte noch einmal versuchen.";
            // When the write fails, the notch stays open and the entry is neither touched nor
            // pasted.
            return;
        }
        _vm.Status = "";
        History.Touch(e.Id, DateTime.UtcNow);
        _ctx.Host.Collapse();
        // The target is read at this moment and the paste runs without being awaited.
        if (paste) _ = PasteAsync(_pasteTarget);
    }

    private static async Task PasteAsync(nint target)
    {
        // Erst zuklappen lassen, dann das vorige Fenster nach vorn holen und Strg+V schicken.
        await Task.Delay(150);
        // A target of 0 means none has been remembered yet; Ctrl+V then goes to whichever window
        // has focus.
        if (target != 0) NativeMethods.SetForegroundWindow(target);
        // A short pause lets the target come to the front before the keys arrive.
        await Task.Delay(50);
        // A Shift still held from Shift+Enter would turn this into Ctrl+Shift+V.
        keybd_event(VK_SHIFT, 0, KEYEVENTF_KEYUP, 0);
        // Ctrl goes down before V and comes up after it, which produces Ctrl+V.
        keybd_event(VK_CONTROL, 0, 0, 0);
        keybd_event(VK_V, 0, 0, 0);
        keybd_event(VK_V, 0, KEYEVENTF_KEYUP, 0);
        keybd_event(VK_CONTROL, 0, KEYEVENTF_KEYUP, 0);
    }

    public void OpenLink(ClipItemViewModel? item)
    {
        var link = item?.Entry.Text?.Trim();
        if (string.IsNullOrEmpty(link)) return;
        if (link.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) link = "https://" + link;
        Start(new ProcessStartInfo(link) { UseShellExecute = true });
    }

    public void ShowFiles(ClipItemViewModel? item)
    {
        if (item?.Entry.Files is not { Count: > 0 } files) return;
        // Only the first file is selected in Explorer; the quotes keep paths that contain spaces
        // intact.
        Start(new ProcessStartInfo("explorer.exe", $"/select,\"{files[0]}\""));
    }

    private void Start(ProcessStartInfo psi)
    {
        // Collapses before starting, even if the start then fails.
        _ctx.Host.Collapse();
        // Process.Start may return null when no new process starts; otherwise the handle is
        // released at once.
        try { Process.Start(psi)?.Dispose(); }
        catch (Exception ex) { _ctx.Logger.Warn($"Öffnen fehlgeschlagen: {psi.FileName}", ex); }
    }

    public void OpenPanel(bool focusSearch)
    {
        // From the hotkey, focusSearch is true, so the call counts as a user request.
        _ctx.Host.ShowModule(Id, userRequest: focusSearch);
        if (focusSearch) _vm.RequestSearchFocus();
    }

    public void SetPaused(bool paused)
    {
        // Der Watcher läuft weiter; Capture verwirft im Pausenzustand.
        _ctx.Settings.Set("paused", paused);
        _vm.Refresh();
    }
}
