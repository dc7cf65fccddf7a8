using WinNotch.Core;
using Xunit;

namespace WinNotch.Tests;

public class DashboardTests
{
    /// <summary>
    /// DashboardViewModel.Add jumps to the last placement's page and DashboardView counts pages from
    /// it: appending must leave every earlier widget where it was, and no placement may lie on a
    /// later page than the last one.
    /// </summary>
    [Theory]
    [InlineData(new[] { WidgetSize.Large, WidgetSize.Small }, WidgetSize.Small, 0)]
    [InlineData(new[] { WidgetSize.Small, WidgetSize.Full }, WidgetSize.Small, 2)]
    [InlineData(new[] { WidgetSize.Medium, WidgetSize.Full, WidgetSize.Small }, WidgetSize.Large, 2)]
    public void Add_LandsOnTheNewWidgetsPageWithoutMovingOthers(WidgetSize[] layout, WidgetSize added, int page)
    {
        var before = WidgetLayout.Pack(layout);
        var after = WidgetLayout.Pack([.. layout, added]);

        Assert.Equal(before, after.Take(layout.Length));
        Assert.Equal(page, after[^1].Page);
        Assert.Equal(after[^1].Page, after.Max(p => p.Page));
        Assert.True(after.Zip(after.Skip(1)).All(x => x.First.Page <= x.Second.Page));
    }
}
