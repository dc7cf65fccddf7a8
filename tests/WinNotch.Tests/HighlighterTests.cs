/*
 * Checks the window-free parts of the cursor highlighter. ClickDetector turns button states into
 * presses, IdleTracker decides visibility from the last activity, and OverlayMath derives the
 * window's position, size and cut-out hole plus the clamped radius and dim.
 */
using WinNotch.Modules.Highlighter;
using Xunit;

namespace WinNotch.Tests;

public class HighlighterTests
{
    [Fact]
    public void ClickDetector_ReportsEachPressOnceOnItsDownEdge()
    {
        var d = new ClickDetector();
        // Both buttons going down at once report Left before Right, and a button is reported again
        // only after a release.
        Assert.Equal([ClickKind.Left, ClickKind.Right], d.Update(true, true));
        // Held buttons give no new edge; the shared empty array is returned.
        Assert.Same(Array.Empty<ClickKind>(), d.Update(true, true));
        Assert.Empty(d.Update(false, false));
        Assert.Equal([ClickKind.Right], d.Update(false, true));
        Assert.Equal([ClickKind.Left], d.Update(true, true));
    }

    [Fact]
    public void IdleTracker_HidesBeforeAnyActivityAndAfterTheDelay()
    {
        var t = new IdleTracker(TimeSpan.FromSeconds(1.5));
        var now = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        Assert.False(t.IsVisible(now));
        t.Activity(now);
        // The delay is inclusive: visible at exactly 1.5 s, hidden one tick later.
        Assert.True(t.IsVisible(now.AddSeconds(1.5)));
        Assert.False(t.IsVisible(now.AddSeconds(1.5).AddTicks(1)));
    }

    [Fact]
    public void OverlayMath_CentresTheWindowAndPunchesTheHoleInMonitorCoordinates()
    {
        // A 220 by 220 window is centred by subtracting half its size: 100 - 110 = -10 and 200 -
        // 110 = 90.
        Assert.Equal((-10, 90), OverlayMath.CenterOn(100, 200, 220, 220));
        // Right/bottom exclusive: cursor 100, radius 10 spans 90..111.
        Assert.Equal((90, 90, 111, 111), OverlayMath.Hole(100, 100, 0, 0, 10));
        // The hole is relative to the monitor origin: cursor x 2020 on a monitor at 1920 gives 100
        // - 10 = 90.
        Assert.Equal((90, 40, 111, 61), OverlayMath.Hole(2020, 50, 1920, 0, 10));
    }

    [Theory]
    [InlineData(10, 16, 220)]
    [InlineData(60, 60, 228)]
    [InlineData(500, 140, 532)]
    public void OverlayMath_ClampsTheRadiusAndSizesTheWindow(double r, double clamped, double window)
    {
        // The radius is held between 16 and 140. In these cases 60 gives 228 and 140 gives 532,
        // 3.8 times the radius, while 16 gives 220.
        Assert.Equal(clamped, OverlayMath.ClampRadius(r));
        Assert.Equal(window, OverlayMath.WindowSize(OverlayMath.ClampRadius(r)), 6);
    }

    [Theory]
    [InlineData(0.0, 0.15)]
    [InlineData(0.55, 0.55)]
    [InlineData(1.0, 0.85)]
    public void OverlayMath_ClampsTheDim(double d, double expected) => Assert.Equal(expected, OverlayMath.ClampDim(d));
}
