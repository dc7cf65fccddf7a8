/*
 * Drives SystemViewModel through its update methods and checks the display strings it derives:
 * rates, CPU and RAM text, a rolling CPU history, battery, drives and the process list with its
 * two-click kill. Each test starts from a fresh view model and inspects properties right after
 * each call.
 */
using WinNotch.Modules.SystemInfo;
using Xunit;

namespace WinNotch.Tests;

public class SystemInfoTests
{
    [Theory]
    [InlineData(1572864, "1,5 MB/s")]
    [InlineData(2048, "2 KB/s")]
    [InlineData(1023, "1023 B/s")]
    public void Rate_UsesBinaryUnitsAndTheGermanComma(double bps, string expected) =>
        Assert.Equal(expected, SystemViewModel.Rate(bps));

    [Fact]
    public void Push_ShowsTheFiguresAndKeepsSixtySamples()
    {
        var vm = new SystemViewModel();
        // 1.5 GiB used of 4 GiB is 37.5 %, shown rounded as 38 %, and 2048 B/s down shows as 2
        // KB/s.
        vm.Push(42, (3UL << 29, 4UL << 30), (2048, 512));
        Assert.Equal(("42 %", "38 %", "1,5 von 4 GB"), (vm.CpuText, vm.RamText, vm.RamDetail));
        Assert.Equal(("2 KB/s", "512 B/s"), (vm.DownText, vm.UpText));

        var before = vm.CpuHistory;
        // One push before plus seventy here feed CPU values 0 to 69, and keeping the last sixty
        // leaves 10 at the front.
        for (int i = 0; i < 70; i++) vm.Push(i, (0, 0), (0, 0));
        // A zero RAM total gives 0 rather than NaN; each push hands out a new array.
        Assert.Equal((0.0, "0 %"), (vm.RamValue, vm.RamText));
        Assert.NotSame(before, vm.CpuHistory);
        Assert.Equal(60, vm.CpuHistory.Length);
        Assert.Equal(10, vm.CpuHistory[0]);
    }

    [Fact]
    public void SetBattery_FormatsTheStateAndNullOnlyHidesIt()
    {
        var vm = new SystemViewModel();
        vm.SetBattery(new BatterySample(50, false, new TimeSpan(1, 5, 0)));
        Assert.Equal((true, "50 % · noch 1 h 05 min", 0.5), (vm.HasBattery, vm.BatteryText, vm.BatteryValue));
        // Charging shows lädt even though a time is given, and a null time leaves only the
        // percentage.
        vm.SetBattery(new BatterySample(80, true, new TimeSpan(1, 5, 0)));
        Assert.Equal("80 % · lädt", vm.BatteryText);
        vm.SetBattery(new BatterySample(30, false, null));
        Assert.Equal("30 %", vm.BatteryText);
        // A null sample hides the battery but leaves the last text in place.
        vm.SetBattery(null);
        Assert.Equal((false, "30 %"), (vm.HasBattery, vm.BatteryText));
    }

    [Fact]
    public void SetDrives_ShowsTheFirstThreeWithTheirUse()
    {
        const long Gb = 1L << 30;
        var vm = new SystemViewModel();
        // C: has 125 of 500 GB free, so Used is 0.75. D: has a total of zero and gets 0. F: is
        // dropped as the fourth drive.
        vm.SetDrives([new("C:", "", 500 * Gb, 125 * Gb), new("D:", "", 0, 0), new("E:", "", Gb, Gb), new("F:", "", Gb, 0)]);
        Assert.Equal(["C:", "D:", "E:"], vm.Drives.Select(d => d.Name));
        Assert.Equal((0.75, "125 von 500 GB frei"), (vm.Drives[0].Used, vm.Drives[0].Text));
        Assert.Equal(0, vm.Drives[1].Used);
    }

    [Fact]
    public void SetProcesses_SwitchesToGbAtOneGibAndKeepsTheArmedRowByName()
    {
        var vm = new SystemViewModel();
        vm.SetProcesses([new(1, "edge", 1, 1L << 30), new(2, "code", 1, (1L << 30) - 1)]);
        // One byte short of 1 GiB shows as 1023 MB, not rounded up to 1024.
        Assert.Equal(["1,0 GB", "1023 MB"], vm.Processes.Select(p => p.Memory));
        vm.KillCommand.Execute(vm.Processes[1]);
        // The ids are new but the names are the same, and the armed state follows the name code
        // rather than the process id.
        vm.SetProcesses([new(3, "code", 0, 0), new(4, "edge", 0, 0)]);
        Assert.Equal([true, false], vm.Processes.Select(p => p.Confirming));
    }

    [Fact]
    public void KillCommand_ArmsOnTheFirstClickAndKillsOnTheSecond()
    {
        var vm = new SystemViewModel();
        var killed = new List<string>();
        vm.KillAction = r => killed.Add(r.Name);
        vm.SetProcesses([new(1, "a", 0, 0), new(2, "b", 0, 0)]);
        var (a, b) = (vm.Processes[0], vm.Processes[1]);

        vm.KillCommand.Execute(a);
        vm.KillCommand.Execute(b);   // arming b disarms a
        Assert.Equal((false, true), (a.Confirming, b.Confirming));
        Assert.Empty(killed);

        // A second click on the armed row runs KillAction once and disarms the row.
        vm.KillCommand.Execute(b);
        Assert.False(b.Confirming);
        Assert.Equal(["b"], killed);
    }
}
