/*
 * IdleTracker reports visible while no more than Delay has passed since the last Activity call.
 * OverlayMath holds the arithmetic for centering the window on the cursor, the hole around it, the
 * window size and clamping of the settings.
 */
using System;

namespace WinNotch.Modules.Highlighter;

/// <summary>Sichtbarkeit folgt der letzten Aktivität mit Nachlauf.</summary>
public sealed class IdleTracker
{
    public IdleTracker(TimeSpan delay) => Delay = delay;
    public TimeSpan Delay { get; set; }
    /// <summary>
    /// With MinValue the elapsed time far exceeds any Delay, so a tracker with no activity reports
    /// hidden.
    /// </summary>
    private DateTime _lastActivity = DateTime.MinValue;
    public void Activity(DateTime now) => _lastActivity = now;
    public bool IsVisible(DateTime now) => now - _lastActivity <= Delay;
}

public static class OverlayMath
{
    /// <summary>Cursor mittig im Fenster.</summary>
    public static (int Left, int Top) CenterOn(int cursorX, int cursorY, int widthPx, int heightPx)
        => (cursorX - widthPx / 2, cursorY - heightPx / 2);

    /// <summary>Einstanzungsbereich in Monitorkoordinaten rund um den Cursor.</summary>
    public static (int L, int T, int R, int B) Hole(int cursorX, int cursorY, int monitorLeft, int monitorTop, int radiusPx)
    {
        int x = cursorX - monitorLeft, y = cursorY - monitorTop;
        // Right and bottom lie one past the edge, so cursor 100 on a monitor at 0 with radius 10
        // gives 90 to 111, 21 pixels.
        return (x - radiusPx, y - radiusPx, x + radiusPx + 1, y + radiusPx + 1);
    }

    /// <summary>Fenstergröße: Durchmesser × 1.9, mind. 220.</summary>
    public static double WindowSize(double radius) => Math.Max(220, radius * 2 * 1.9);
    public static double ClampRadius(double r) => Math.Clamp(r, 16, 140);
    public static double ClampDim(double d) => Math.Clamp(d, 0.15, 0.85);
}
