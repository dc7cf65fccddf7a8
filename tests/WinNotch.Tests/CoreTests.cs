/*
 * Checks the widget grid packer and the per-module settings store. WidgetLayout.Pack turns a list
 * of sizes into placements of page, column and row followed by the widget's column and row span,
 * on a page four cells wide and two high. It fills the current page in input order and opens the
 * next page once a widget no longer fits. SettingsService is pointed at a fresh temp directory
 * that is deleted afterwards.
 */
using WinNotch.Core;
using Xunit;

namespace WinNotch.Tests;

public class CoreTests
{
    [Fact]
    public void Pack_PlacesInInputOrderAndOpensPagesWhenFull()
    {
        var p = WidgetLayout.Pack([WidgetSize.Medium, WidgetSize.Medium, WidgetSize.Large, WidgetSize.Small, WidgetSize.Small, WidgetSize.Full]);
        Assert.Equal(6, p.Count);
        Assert.Equal(new WidgetPlacement(0, 0, 0, 2, 1), p[0]);
        Assert.Equal(new WidgetPlacement(0, 2, 0, 2, 1), p[1]);
        // Large needs two rows; page 0 has only row 1 left.
        Assert.Equal(new WidgetPlacement(1, 0, 0, 2, 2), p[2]);
        Assert.Equal(new WidgetPlacement(1, 2, 0, 1, 1), p[3]);
        Assert.Equal(new WidgetPlacement(1, 3, 0, 1, 1), p[4]);
        Assert.Equal(new WidgetPlacement(2, 0, 0, 4, 2), p[5]);
    }

    [Fact]
    public void Pack_FillsGapsOnCurrentPageButNeverGoesBack()
    {
        // Small takes column 0 and the first Medium columns 1–2 of row 0, so the second Medium
        // starts row 1 and column 3 of row 0 is left for the next Small.
        var p = WidgetLayout.Pack([WidgetSize.Small, WidgetSize.Medium, WidgetSize.Medium, WidgetSize.Small, WidgetSize.Large, WidgetSize.Small]);
        Assert.Equal((0, 0, 1), (p[2].Page, p[2].Column, p[2].Row));
        Assert.Equal((0, 3, 0), (p[3].Page, p[3].Column, p[3].Row)); // the gap left in row 0
        Assert.Equal((1, 0, 0), (p[4].Page, p[4].Column, p[4].Row));
        // Page 0 still has two free cells, yet later widgets stay on the current page.
        Assert.Equal((1, 2, 0), (p[5].Page, p[5].Column, p[5].Row));
    }

    [Fact]
    public void Pack_TreatsAliasesAsTheirSizes()
    {
        // Wide packs exactly like Full, and an empty input gives no placements.
        Assert.Equal(WidgetLayout.Pack([WidgetSize.Full]), WidgetLayout.Pack([WidgetSize.Wide]));
        Assert.Empty(WidgetLayout.Pack([]));
    }

    public sealed record Sample(string Name, int Count)
    {
        public DateTime? At { get; init; }
        public TimerState State { get; init; }
    }

    [Fact]
    public void Settings_RoundTripPerModuleAndFallBackToDefaults()
    {
        var dir = Path.Combine(Path.GetTempPath(), "winnotch-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            // For scopes the store to the timer module. A missing key returns the supplied
            // default, or null when there is none.
            var store = new SettingsService(dir).For("timer");
            Assert.Equal(7, store.Get("missing", 7));
            Assert.Null(store.Get<string>("missing"));
            Assert.Null(store.LoadData<Sample>("data"));

            var at = new DateTime(2026, 12, 13, 8, 0, 0, DateTimeKind.Utc);
            store.Set("goal", 5);
            // An explicitly stored null is read back as null, overriding the default passed to Get
            // later.
            store.Set<DateTime?>("scheduled", null);
            store.SaveData("data", new Sample("a", 2) { At = at, State = TimerState.Paused });

            // A new service reads what the first one wrote; other modules see none of it.
            var again = new SettingsService(dir).For("timer");
            Assert.Equal(5, again.Get("goal", 0));
            Assert.Null(again.Get<DateTime?>("scheduled", at));
            Assert.Equal(new Sample("a", 2) { At = at, State = TimerState.Paused }, again.LoadData<Sample>("data"));
            Assert.Equal(0, new SettingsService(dir).For("pomodoro").Get("goal", 0));
            // SaveData writes its own file, named after the module and key, in the settings
            // directory. The enum inside is written as its number, 2 for Paused.
            Assert.True(File.Exists(Path.Combine(dir, "timer.data.json")));
            Assert.Contains("\"State\": 2", File.ReadAllText(Path.Combine(dir, "timer.data.json")));
        }
        finally { Directory.Delete(dir, true); }
    }
}
