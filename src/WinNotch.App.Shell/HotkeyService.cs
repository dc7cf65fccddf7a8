/*
 * Registers system-wide hotkeys on a hidden message-only window and runs the matching callback
 * when Windows reports one. Register parses the gesture, picks the next numeric id, and records
 * the callback under that id only if the OS accepted the registration. WndProc looks the id up on
 * each WM_HOTKEY. Dispose unregisters every recorded id before destroying the window.
 */
using System;
using System.Collections.Generic;
using System.Windows.Interop;
using WinNotch.Core;
using WinNotch.Core.Interop;

namespace WinNotch.App.Shell;

/// <summary>Globale Tastenkürzel über RegisterHotKey an einem reinen Nachrichtenfenster.</summary>
public sealed class HotkeyService : IHotkeyService, IDisposable
{
    private readonly HwndSource _window;
    private readonly ILogger _log;
    private readonly Dictionary<int, Action> _actions = new();

    /// <summary>Für die Übersicht in den Einstellungen.</summary>
    public List<(string DisplayName, string Gesture)> Registered { get; } = new();

    public HotkeyService(ILogger log)
    {
        _log = log;
        // The HWND_MESSAGE parent makes this a message-only window: it receives WM_HOTKEY but is
        // never shown.
        _window = new HwndSource(new HwndSourceParameters("WinNotch.Hotkeys") { ParentWindow = NativeMethods.HWND_MESSAGE });
        _window.AddHook(WndProc);
    }

    public void Register(string id, string displayName, string defaultGesture, Action callback)
    {
        // Ids run 1, 2, 3 and so on by the count of successful registrations. A failed attempt
        // stores nothing and so does not use up an id.
        var key = _actions.Count + 1;
        if (HotkeyGesture.Parse(defaultGesture) is not { } g)
        {
            _log.Warn($"Tastenkürzel {id}: unbekannte Geste {defaultGesture}");
            return;
        }
        // MOD_NOREPEAT stops a held key combination from firing the callback again and again.
        if (!NativeMethods.RegisterHotKey(_window.Handle, key, g.Modifiers | NativeMethods.MOD_NOREPEAT, g.Key))
        {
            _log.Warn($"Tastenkürzel {defaultGesture} ({id}) ist schon belegt");
            return;
        }
        _actions[key] = callback;
        Registered.Add((displayName, defaultGesture));
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // wParam carries the id that was passed to RegisterHotKey.
        if (msg == NativeMethods.WM_HOTKEY && _actions.TryGetValue((int)wParam, out var action))
        {
            handled = true;
            // A throwing callback is logged so that it cannot break the message loop.
            try { action(); }
            catch (Exception ex) { _log.Error("Tastenkürzel fehlgeschlagen", ex); }
        }
        return 0;
    }

    public void Dispose()
    {
        foreach (var key in _actions.Keys) NativeMethods.UnregisterHotKey(_window.Handle, key);
        _window.Dispose();
    }
}
