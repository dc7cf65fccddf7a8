using System.Windows.Interop;
using System.Windows.Threading;
using WinNotch.Core.Interop;

namespace WinNotch.Modules.Clipboard;

/// <summary>
/// Hört über WM_CLIPBOARDUPDATE auf jede Zwischenablage-Änderung im System.
/// Ein unsichtbares Message-only-Fenster; Änderungssalven durch Debounce beruhigen.
/// </summary>
public sealed class ClipboardWatcher : IDisposable
{
    private HwndSource? _source;
    private bool _listening;
    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(120) };
    public event EventHandler? Changed;

    /// <summary>Hat das System den Listener wirklich angenommen?</summary>
    public bool Start()
    {
        // Repeated calls create no other window; a listener the system refused is asked for again.
        if (_source != null) return _listening || (_listening = NativeMethods.AddClipboardFormatListener(_source.Handle));
        var p = new HwndSourceParameters("DranotraNotchClipboard")
        {
            ParentWindow = NativeMethods.HWND_MESSAGE,   // Message-only
            WindowStyle = 0, Width = 0, Height = 0,
        };
        _source = new HwndSource(p);
        _source.AddHook(WndProc);
        _debounce.Tick += (_, _) => { _debounce.Stop(); Changed?.Invoke(this, EventArgs.Empty); };
        // On false, the window exists but receives no clipboard notifications.
        return _listening = NativeMethods.AddClipboardFormatListener(_source.Handle);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_CLIPBOARDUPDATE)
        {
            // Restarting pushes the tick 120 ms past the latest update, so a burst raises Changed
            // once.
            _debounce.Stop(); _debounce.Start();     // erst nach Ruhe lesen
            handled = true;
        }
        return nint.Zero;
    }

    public void Dispose()
    {
        _debounce.Stop();
        if (_source == null) return;
        // Unregistered while the handle is still valid, before the source is disposed.
        NativeMethods.RemoveClipboardFormatListener(_source.Handle);
        _source.RemoveHook(WndProc);
        _source.Dispose(); _source = null;
    }
}
