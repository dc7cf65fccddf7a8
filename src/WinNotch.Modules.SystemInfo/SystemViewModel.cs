/*
 * Turns raw samples into display strings, 0–1 fractions and rolling history arrays for the System
 * views, tiles and widgets to bind to. SystemModule calls Push on every tick and calls SetBattery,
 * SetDrives and SetProcesses less often; each call replaces the previous values outright. Decimal
 * numbers are formatted with the German culture. The Kill command runs a two-step confirmation per
 * process row and only then calls KillAction, which the module sets to its own kill routine. The
 * other commands launch Windows tools.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WinNotch.Modules.SystemInfo;

public sealed partial class SystemViewModel : ObservableObject
{
    /// <summary>
    /// Upper bound on samples kept per history queue; at the expanded rate of one tick per second
    /// that is one minute.
    /// </summary>
    private const int History = 60;
    private readonly Queue<double> _cpuHist = new(), _ramHist = new(), _netHist = new();

    [ObservableProperty] private string _cpuText = "–";
    [ObservableProperty] private double _cpuValue;
    /// <summary>
    /// Replaced by a fresh array on each Push, so the generated setter sees a new reference and
    /// raises change notification.
    /// </summary>
    [ObservableProperty] private double[] _cpuHistory = Array.Empty<double>();

    [ObservableProperty] private string _ramText = "–";
    [ObservableProperty] private string _ramDetail = "";
    [ObservableProperty] private double _ramValue;
    [ObservableProperty] private double[] _ramHistory = Array.Empty<double>();

    [ObservableProperty] private string _downText = "–";
    [ObservableProperty] private string _upText = "–";
    [ObservableProperty] private double[] _netHistory = Array.Empty<double>();

    [ObservableProperty] private bool _hasBattery;
    [ObservableProperty] private string _batteryText = "";
    [ObservableProperty] private double _batteryValue;

    [ObservableProperty] private string _uptimeText = "";

    public ObservableCollection<ProcessRow> Processes { get; } = new();
    public ObservableCollection<DriveRow> Drives { get; } = new();

    public Action<ProcessRow>? KillAction { get; set; }

    public void Push(double cpu, (ulong used, ulong total) ram, (double down, double up) net)
    {
        // cpu arrives as a percentage; for example, 37.4 gives CpuValue 0.374 and the text "37 %".
        CpuValue = cpu / 100.0;
        CpuText = $"{cpu:0} %";
        CpuHistory = Add(_cpuHist, cpu);

        double usedGb = ram.used / (1024.0 * 1024 * 1024);
        double totalGb = ram.total / (1024.0 * 1024 * 1024);
        // Example: 8 GiB used of 16 GiB gives 0.5, "50 %" and "8,0 von 16 GB". A zero total yields
        // 0 instead of dividing by zero.
        RamValue = ram.total > 0 ? (double)ram.used / ram.total : 0;
        RamText = $"{RamValue * 100:0} %";
        RamDetail = string.Format(De, "{0:0.0} von {1:0} GB", usedGb, totalGb);
        RamHistory = Add(_ramHist, RamValue * 100);

        DownText = Rate(net.down);
        UpText = Rate(net.up);
        // Only the download rate feeds the network history; the upload rate appears only as text.
        NetHistory = Add(_netHist, net.down);

        // TickCount64 is milliseconds since system start. For example, 90,000,000 ms is 25 h, so
        // TotalDays is at least 1 and the text shows 1 day 1 hour.
        var up = TimeSpan.FromMilliseconds(Environment.TickCount64);
        UptimeText = up.TotalDays >= 1 ? $"Läuft seit {(int)up.TotalDays} T {up.Hours} h"
                                       : $"Läuft seit {up.Hours} h {up.Minutes} min";
    }

    public void SetBattery(BatterySample? b)
    {
        // When null, HasBattery turns false and the other battery properties keep their last
        // values.
        HasBattery = b is not null;
        if (b is null) return;
        BatteryValue = b.Percent / 100.0;
        // Charging takes precedence over remaining time. A remaining 1.5 h prints as 1 h 30 min,
        // with hours truncated by the int cast.
        BatteryText = b.Charging ? $"{b.Percent} % · lädt"
                      : b.Remaining is { } r ? $"{b.Percent} % · noch {(int)r.TotalHours} h {r.Minutes:00} min"
                      : $"{b.Percent} %";
    }

    public void SetDrives(IReadOnlyList<DriveSample> drives)
    {
        Drives.Clear();
        // Only the first three drives are shown; sizes are bytes divided by 2^30.
        foreach (var d in drives.Take(3))
            Drives.Add(new DriveRow
            {
                Name = d.Name,
                Used = d.UsedFraction,
                Text = string.Format(De, "{0:0} von {1:0} GB frei", d.Free / 1073741824.0, d.Total / 1073741824.0)
            });
    }

    public void SetProcesses(IReadOnlyList<ProcessSample> list)
    {
        // Rows are rebuilt on each refresh, so the names of rows awaiting confirmation are saved
        // and restored. A process that keeps its name stays armed even if its PID changed.
        var confirming = Processes.Where(p => p.Confirming).Select(p => p.Name).ToHashSet();
        Processes.Clear();
        foreach (var p in list)
            Processes.Add(new ProcessRow
            {
                Name = p.Name, Pid = p.Pid,
                Cpu = $"{p.Cpu:0.0} %",
                Memory = p.MemoryBytes >= 1L << 30 ? string.Format(De, "{0:0.0} GB", p.MemoryBytes / 1073741824.0)
                                                   : $"{p.MemoryBytes / (1L << 20)} MB",
                Confirming = confirming.Contains(p.Name)
            });
    }

    [RelayCommand]
    private void Kill(ProcessRow? row)
    {
        if (row is null) return;
        // A first press arms only this row and disarms all others. A second press on an armed row
        // disarms it and hands it to KillAction.
        if (!row.Confirming)
        {
            foreach (var p in Processes) p.Confirming = false;
            row.Confirming = true;
            return;
        }
        row.Confirming = false;
        KillAction?.Invoke(row);
    }

    [RelayCommand]
    private static void OpenTaskManager() => Start("taskmgr.exe");

    [RelayCommand]
    private static void OpenResourceMonitor() => Start("resmon.exe");

    private static void Start(string exe)
    {
        // Shell execution resolves the bare exe name; any launch failure is ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// Enqueues the value, drops the oldest entries beyond History, and returns a copy ordered
    /// oldest to newest.
    /// </summary>
    private static double[] Add(Queue<double> q, double v)
    {
        q.Enqueue(v);
        while (q.Count > History) q.Dequeue();
        return q.ToArray();
    }

    private static readonly System.Globalization.CultureInfo De =
        System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Thresholds are binary. For example, 3000 B/s is 2.93 KB and prints "3 KB/s", and 5,242,880
    /// B/s prints "5,0 MB/s".
    /// </summary>
    public static string Rate(double bytesPerSec) => bytesPerSec switch
    {
        >= 1024 * 1024 => string.Format(De, "{0:0.0} MB/s", bytesPerSec / 1048576),
        >= 1024 => string.Format(De, "{0:0} KB/s", bytesPerSec / 1024),
        _ => $"{bytesPerSec:0} B/s"
    };
}
