/*
 * Declares the Win32 functions, constants and structures that the app and its modules call, plus
 * small helpers that wrap common sequences. The helpers read and write extended window styles and
 * test key state. They also find a monitor's bounds and DPI scale, and copy part of the screen
 * into a frozen WPF bitmap. Others create a hidden, click-through black window for dimming and cut
 * an elliptical hole into a window's region. The struct layouts are sequential so that they match
 * the native structures they are marshalled to.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace WinNotch.Core.Interop;

/// <summary>
/// Bit flags as reported in SYSTEM_POWER_STATUS.BatteryFlag. Unknown (255) sets every bit, so
/// compare against it before testing single flags such as Charging.
/// </summary>
[Flags]
public enum BatteryFlag : byte
{
    High = 1,
    Low = 2,
    Critical = 4,
    Charging = 8,
    NoSystemBattery = 128,
    Unknown = 255,
}

/// <summary>
/// Value of SYSTEM_POWER_STATUS.ACLineStatus; 255 means the state is unknown.
/// </summary>
public enum AcLineStatus : byte
{
    Offline = 0,
    Online = 1,
    Unknown = 255,
}

/// <summary>Win32-Aufrufe der Module und der App, samt kleinen Hilfen darauf.</summary>
public static class NativeMethods
{
    public static readonly nint HWND_TOPMOST = -1;
    /// <summary>
    /// Used as the parent handle when creating message-only windows, as HotkeyService does.
    /// </summary>
    public static readonly nint HWND_MESSAGE = -3;

    public const int WM_CLIPBOARDUPDATE = 0x031D;
    public const int WM_HOTKEY = 0x0312;
    public const int WS_EX_TOPMOST = 0x8;
    public const int WS_EX_TRANSPARENT = 0x20;
    public const int WS_EX_TOOLWINDOW = 0x80;
    public const int WS_EX_LAYERED = 0x80000;
    public const int WS_EX_NOACTIVATE = 0x08000000;
    public const uint WS_POPUP = 0x80000000;
    public const uint SWP_NOSIZE = 0x1;
    public const uint SWP_NOACTIVATE = 0x10;
    public const uint LWA_ALPHA = 0x2;
    public const int SM_SWAPBUTTON = 23;
    public const int VK_LBUTTON = 0x01;
    public const int VK_RBUTTON = 0x02;
    /// <summary>
    /// Added by HotkeyService to every registration.
    /// </summary>
    public const uint MOD_NOREPEAT = 0x4000;
    /// <summary>
    /// Affinities passed by NotchWindow.SetCaptureVisible: WDA_NONE lets captures include the
    /// window, while WDA_EXCLUDEFROMCAPTURE leaves it out.
    /// </summary>
    public const uint WDA_NONE = 0x0;
    public const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    private const int GWL_EXSTYLE = -20;
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const uint MONITOR_DEFAULTTOPRIMARY = 1;
    private const int MDT_EFFECTIVE_DPI = 0;
    private const int RGN_DIFF = 4;
    private const int SW_HIDE = 0;
    private const int SW_SHOWNOACTIVATE = 4;
    private const uint SRCCOPY = 0x00CC0020;
    private const uint CAPTUREBLT = 0x40000000;
    private const int BLACK_BRUSH = 4;

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
        /// <summary>
        /// Width and height are right minus left and bottom minus top. For example, Left 100 and
        /// Right 1380 give a width of 1280.
        /// </summary>
        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FILETIME
    {
        public uint Low, High;
        /// <summary>
        /// Joins the two 32-bit halves into one 64-bit count: High 1 with Low 0 gives 4294967296.
        /// </summary>
        public readonly ulong Value => ((ulong)High << 32) | Low;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORYSTATUSEX
    {
        /// <summary>
        /// Callers must set dwLength to the struct size before calling GlobalMemoryStatusEx.
        /// </summary>
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEM_POWER_STATUS
    {
        public AcLineStatus ACLineStatus;
        public BatteryFlag BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        /// <summary>Sekunden; -1 (0xFFFFFFFF) heisst unbekannt.</summary>
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        /// <summary>
        /// Set to the struct size before GetMonitorInfo, as GetMonitor does.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public int cbSize;
        public uint style;
        /// <summary>
        /// Marshalled as a function pointer. The delegate must stay alive as long as the class is
        /// registered, hence the static _dimProc.
        /// </summary>
        public WndProc lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    /// <summary>
    /// The signature Windows calls for the dim window class; DefWindowProc matches it.
    /// </summary>
    private delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);

    // ---- user32 ------------------------------------------------------------

    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] public static extern bool LockWorkStation();
    [DllImport("user32.dll")] public static extern bool ExitWindowsEx(uint uFlags, uint dwReason);
    [DllImport("user32.dll")] public static extern bool AddClipboardFormatListener(nint hwnd);
    [DllImport("user32.dll")] public static extern bool RemoveClipboardFormatListener(nint hwnd);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] public static extern int GetSystemMetrics(int nIndex);
    [DllImport("user32.dll")] public static extern bool SetLayeredWindowAttributes(nint hwnd, uint crKey, byte bAlpha, uint dwFlags);
    [DllImport("user32.dll")] public static extern bool DestroyWindow(nint hWnd);
    [DllImport("user32.dll")] public static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(nint hWnd, int id);
    [DllImport("user32.dll")] public static extern bool SetWindowDisplayAffinity(nint hWnd, uint dwAffinity);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int nCmdShow);
    /// <summary>
    /// The Ptr variants read and write pointer-sized values, so the style helpers work in 64-bit
    /// processes.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint hWnd, int nIndex);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint value);
    [DllImport("user32.dll")] private static extern nint MonitorFromPoint(POINT pt, uint dwFlags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);
    [DllImport("user32.dll")] private static extern nint GetDC(nint hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hWnd, nint hDC);
    [DllImport("user32.dll")] private static extern int SetWindowRgn(nint hWnd, nint hRgn, bool bRedraw);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassEx(ref WNDCLASSEX wc);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(int dwExStyle, string lpClassName, string lpWindowName, uint dwStyle,
        int x, int y, int nWidth, int nHeight, nint hWndParent, nint hMenu, nint hInstance, nint lpParam);
    [DllImport("user32.dll")] private static extern nint DefWindowProc(nint hWnd, uint msg, nint wParam, nint lParam);

    // ---- kernel32, powrprof, shcore, gdi32 -----------------------------------

    [DllImport("kernel32.dll")] public static extern bool GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user);
    [DllImport("kernel32.dll")] public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);
    [DllImport("kernel32.dll")] public static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS s);
    [DllImport("kernel32.dll")] private static extern nint GetModuleHandle(string? name);

    /// <summary>
    /// I1 marshalling because the native function takes and returns one-byte BOOLEAN values.
    /// </summary>
    [DllImport("powrprof.dll")]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool SetSuspendState([MarshalAs(UnmanagedType.I1)] bool hibernate,
        [MarshalAs(UnmanagedType.I1)] bool forceCritical, [MarshalAs(UnmanagedType.I1)] bool disableWakeEvent);

    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(nint hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint hdc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleBitmap(nint hdc, int w, int h);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint hdc, nint obj);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(nint dst, int x, int y, int w, int h, nint src, int sx, int sy, uint rop);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint hdc);
    [DllImport("gdi32.dll")] private static extern nint CreateRectRgn(int l, int t, int r, int b);
    [DllImport("gdi32.dll")] private static extern nint CreateEllipticRgn(int l, int t, int r, int b);
    [DllImport("gdi32.dll")] private static extern int CombineRgn(nint dst, nint a, nint b, int mode);
    [DllImport("gdi32.dll")] private static extern nint GetStockObject(int i);

    // ---- Hilfen ------------------------------------------------------------

    public static long GetExStyle(nint hwnd) => GetWindowLongPtr(hwnd, GWL_EXSTYLE);

    /// <summary>
    /// The cast to nint keeps the full style value for SetWindowLongPtr.
    /// </summary>
    public static void SetExStyle(nint hwnd, long style) => SetWindowLongPtr(hwnd, GWL_EXSTYLE, (nint)style);

    /// <summary>Physischer Zustand der Taste bzw. Maustaste (ohne Tauschen der Maustasten).</summary>
    public static bool IsKeyDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>
    /// Der Monitor unter dem Mauszeiger (<paramref name="atCursor"/>) oder der Hauptmonitor, in
    /// physischen Pixeln samt Taskleiste, und seine Skalierung (Pixel je DIP).
    /// </summary>
    public static (RECT Bounds, double Scale) GetMonitor(bool atCursor)
    {
        // The cursor is read even when atCursor is false. In that case a zero point with
        // MONITOR_DEFAULTTOPRIMARY selects the primary monitor, whose top-left corner sits at the
        // origin.
        GetCursorPos(out var pt);
        var monitor = MonitorFromPoint(atCursor ? pt : default, atCursor ? MONITOR_DEFAULTTONEAREST : MONITOR_DEFAULTTOPRIMARY);
        // cbSize must be set, or GetMonitorInfo does not fill the struct.
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        GetMonitorInfo(monitor, ref info);
        // The effective DPI divided by 96 gives the scale: 144 dpi gives 1.5. If the call fails,
        // 1.0 is assumed.
        var scale = GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out var dpi, out _) == 0 ? dpi / 96.0 : 1.0;
        // rcMonitor is the full monitor, including the taskbar area that rcWork would leave out.
        return (info.rcMonitor, scale);
    }

    /// <summary>Bildschirmausschnitt in physischen Pixeln, eingefroren.</summary>
    public static BitmapSource CaptureScreen(int x, int y, int width, int height)
    {
        // Everything acquired from here on is released in the finally block, in reverse order.
        var screen = GetDC(0);
        var dc = CreateCompatibleDC(screen);
        // The bitmap is made compatible with the screen DC, not the memory DC, so it gets the
        // screen's colour format.
        var bitmap = CreateCompatibleBitmap(screen, width, height);
        var old = SelectObject(dc, bitmap);
        try
        {
            // CAPTUREBLT includes layered windows in the copy.
            BitBlt(dc, 0, 0, width, height, screen, x, y, SRCCOPY | CAPTUREBLT);
            var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, 0, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Frozen, so the bitmap is read-only and can be handed to other threads.
            source.Freeze();
            return source;
        }
        finally
        {
            // The original object is selected back first, because GDI cannot delete a bitmap that
            // is still selected into a DC.
            SelectObject(dc, old);
            DeleteObject(bitmap);
            DeleteDC(dc);
            ReleaseDC(0, screen);
        }
    }

    // Hält den Delegate am Leben, solange Windows ihn aufrufen kann.
    private static WndProc? _dimProc;
    /// <summary>
    /// Window class name, registered once per process.
    /// </summary>
    private const string DimClass = "WinNotch.Dim";

    /// <summary>Ein verstecktes, schwarzes, klick-durchlässiges Fenster für den Spotlight-Dimmer.</summary>
    public static nint CreateDimWindow()
    {
        var instance = GetModuleHandle(null);
        // The class is registered only on the first call; later calls reuse it.
        if (_dimProc is null)
        {
            // Stored in the static field first, so the same delegate instance stays reachable
            // after registration.
            _dimProc = DefWindowProc;
            var wc = new WNDCLASSEX
            {
                cbSize = Marshal.SizeOf<WNDCLASSEX>(),
                lpfnWndProc = _dimProc,
                hInstance = instance,
                hbrBackground = GetStockObject(BLACK_BRUSH),
                lpszClassName = DimClass,
            };
            RegisterClassEx(ref wc);
        }
        // Layered allows alpha through SetLayeredWindowAttributes with LWA_ALPHA, and transparent
        // lets clicks pass through. Toolwindow keeps it off Alt+Tab, noactivate leaves focus
        // elsewhere, and topmost keeps it above other windows. The window is created with zero
        // size and without WS_VISIBLE, so callers must position and show it.
        return CreateWindowEx(WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TOPMOST,
            DimClass, "", WS_POPUP, 0, 0, 0, 0, 0, 0, instance, 0);
    }

    /// <summary>Fensterregion: das ganze Fenster ohne die Ellipse (fensterbezogen, rechts/unten exklusiv).</summary>
    public static void SetHoleRegion(nint hwnd, int width, int height, int left, int top, int right, int bottom)
    {
        // Coordinates are relative to the window. For example, a 1920×1080 window with an ellipse
        // from 800,400 to 1120,680 keeps everything except a 320×280 oval.
        var region = CreateRectRgn(0, 0, width, height);
        var hole = CreateEllipticRgn(left, top, right, bottom);
        // RGN_DIFF writes the region minus the hole back into region.
        CombineRgn(region, region, hole, RGN_DIFF);
        // The hole is needed only for the combination and is deleted right away.
        DeleteObject(hole);
        // Das System übernimmt die Region; sie wird nicht gelöscht.
        SetWindowRgn(hwnd, region, true);
    }

    /// <summary>
    /// Shows the window without activating it, so the focused application keeps focus.
    /// </summary>
    public static void ShowNoActivate(nint hwnd) => ShowWindow(hwnd, SW_SHOWNOACTIVATE);

    /// <summary>
    /// Hides the window through ShowWindow without destroying it.
    /// </summary>
    public static void HideWindow(nint hwnd) => ShowWindow(hwnd, SW_HIDE);
}
