/*
 * Checks that the weather refresh command runs the assigned refresh action once and completes
 * quietly when none is set.
 */
using WinNotch.Modules.Weather;
using Xunit;

namespace WinNotch.Tests;

public class WeatherTests
{
    [Fact]
    public async Task RefreshCommand_RunsRefreshAction_AndDoesNothingWithoutOne()
    {
        var vm = new WeatherViewModel();
        await vm.RefreshCommand.ExecuteAsync(null);

        var calls = 0;
        vm.RefreshAction = () => { calls++; return Task.CompletedTask; };
        await vm.RefreshCommand.ExecuteAsync(null);

        Assert.Equal(1, calls);
    }
}
