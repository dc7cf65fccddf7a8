using System.Windows.Media;
using WinNotch.Core.Interop;
using static WinNotch.Core.Interop.NativeMethods;

namespace WinNotch.Modules.Highlighter;

/// <summary>
/// Drives the two overlay windows: the cursor halo (<see cref="HaloWindow"/>) and
/// the spotlight dim (a layered window whose opaque area is a GDI region with
/// a hole over the cursor).
///
/// Runs once per rendered frame: a move of the halo, its ripples and
/// visibility, and (in spotlight) a region update. The hole is only
/// recomputed when the cursor moves or the monitor changes.
/// </summary>
internal sealed class HighlighterOverlay : IDisposable
{
    public bool IsRunning { get; private set; }

    private HaloWindow? _halo;
    private HighlighterLook _look;

    // Spotlight dim
    private IntPtr _dim;
    private bool _dimShown;
    private RECT _dimMonitor;
    /// <summary>Device pixels per DIP of the monitor the dim covers.</summary>
    private double _dimScale = 1;

    private readonly ClickDetector _clicks = new();
    private readonly IdleTracker _idle = new(TimeSpan.FromSeconds(1.5));
    private int _lastX = int.MinValue, _lastY = int.MinValue;

    public HighlighterOverlay(HighlighterLook look) => _look = look;

    /// <summary>Spin up the windows (call on the UI thread). Idempotent.</summary>
    public void Start()
    {
        if (IsRunning) return;
        IsRunning = true;

        _halo = new HaloWindow();
        _halo.Apply(_look);
        _halo.Show();

        _idle.Activity(DateTime.UtcNow);
        ApplyDim();
        // Resetting to int.MinValue makes the first frame treat the cursor as moved, so the dim
        // hole is punched immediately.
        _lastX = _lastY = int.MinValue;

        CompositionTarget.Rendering += OnFrame;
    }

    /// <summary>Tear the windows down. Idempotent.</summary>
    public void Stop()
    {
        if (!IsRunning) return;
        IsRunning = false;

        CompositionTarget.Rendering -= OnFrame;
        _halo?.Close();
        _halo = null;
        // DestroyDim also clears _dimShown, so a later Start shows the dim again on the first
        // visible frame.
        DestroyDim();
    }

    /// <summary>Restyle while live (no-op when stopped — Start applies the
    /// stored look anyway).</summary>
    public void Apply(HighlighterLook look)
    {
        _look = look;
        if (!IsRunning) return;
        _halo?.Apply(look);
        ApplyDim();
        _lastX = _lastY = int.MinValue;    // force a dim re-punch with the new radius
    }

    // ---- Spotlight dim -----------------------------------------------------

    private void ApplyDim()
    {
        if (_look.Style != HighlightStyle.Spotlight) { DestroyDim(); return; }
        if (_dim == IntPtr.Zero)
        {
            _dim = CreateDimWindow();
            // A new window has no monitor yet, so the first UpdateDim sees a change and positions
            // it.
            _dimMonitor = default;
            _dimShown = false;
        }
        // Dim is clamped before scaling to 0–255, so the byte cast cannot wrap; e.g. 0.5 gives
        // 128.
        SetLayeredWindowAttributes(_dim, 0, (byte)Math.Round(OverlayMath.ClampDim(_look.Dim) * 255), LWA_ALPHA);
    }

    private void DestroyDim()
    {
        if (_dim == IntPtr.Zero) return;
        DestroyWindow(_dim);
        _dim = IntPtr.Zero;
        _dimShown = false;
    }

    // ---- The frame ---------------------------------------------------------

    private void OnFrame(object? sender, EventArgs e)
    {
        POINT pt = default;
        if (_halo == null || !GetCursorPos(out pt)) return;
        var now = DateTime.UtcNow;
        // A fresh overlay has _lastX/_lastY at int.MinValue, so the first frame always counts as a
        // move and punches the hole and places the halo.
        bool moved = pt.X != _lastX || pt.Y != _lastY;

        // With swapped mouse buttons the physical right button is the primary one.
        bool swapped = GetSystemMetrics(SM_SWAPBUTTON) != 0;
        bool leftDown = IsKeyDown(VK_LBUTTON), rightDown = IsKeyDown(VK_RBUTTON);
        // Arguments are ordered primary then secondary, so with SM_SWAPBUTTON set the physical
        // right button feeds the primary slot.
        var clicks = _clicks.Update(swapped ? rightDown : leftDown,
                                    swapped ? leftDown : rightDown);
        // Only movement or a click resets the idle timer; holding a button down without a new
        // click does not keep the halo visible.
        if (moved || clicks.Count > 0) _idle.Activity(now);

        // Ripples are positioned relative to the halo, so while any are live the halo is re-placed
        // every frame even with a still cursor.
        if (moved || _halo.HasRipples) _halo.MoveTo(pt.X, pt.Y);

        if (_look.Clicks)
            foreach (var c in clicks) _halo.Ripple(c, _look.Radius);

        bool visible = !_look.HideWhenIdle || _idle.IsVisible(now);
        _halo.SetVisible(visible);
        if (_dim != IntPtr.Zero)
            UpdateDim(pt, moved, visible);

        // Stored after UpdateDim so this frame's move decision used the previous position.
        _lastX = pt.X; _lastY = pt.Y;
    }

    private void UpdateDim(POINT pt, bool moved, bool visible)
    {
        var (monitor, scale) = GetMonitor(true);
        // Compared field by field against the last monitor, so moving to a monitor of identical
        // bounds does not reposition the window.
        bool monitorChanged = monitor.Left != _dimMonitor.Left || monitor.Top != _dimMonitor.Top
            || monitor.Width != _dimMonitor.Width || monitor.Height != _dimMonitor.Height;
        if (monitorChanged)
        {
            _dimMonitor = monitor;
            _dimScale = scale;
            SetWindowPos(_dim, HWND_TOPMOST, monitor.Left, monitor.Top, monitor.Width, monitor.Height,
                SWP_NOACTIVATE);
        }
        // The radius is in DIPs; the window is in device pixels.
        if (moved || monitorChanged)
        {
            // Example: radius 60 DIPs at 150% scaling gives a 90 px hole radius.
            int r = (int)Math.Round(OverlayMath.ClampRadius(_look.Radius) * _dimScale);   // dips → device px
            var (l, t, rt, b) = OverlayMath.Hole(pt.X, pt.Y, monitor.Left, monitor.Top, r);
            SetHoleRegion(_dim, monitor.Width, monitor.Height, l, t, rt, b);
        }

        // Show and hide are sent only on a change, not every frame.
        if (visible != _dimShown)
        {
            _dimShown = visible;
            if (visible) ShowNoActivate(_dim);
            else HideWindow(_dim);
        }
    }

    public void Dispose() => Stop();
}
