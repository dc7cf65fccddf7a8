using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using WinNotch.Core.Interop;

namespace WinNotch.Modules.SystemInfo;

/// <summary>
/// Direkte Messungen für Systeminfo: CPU via GetSystemTimes, RAM via GlobalMemoryStatusEx,
/// Netto-Durchsatz aus NetworkInterface-Zählern. Keine Telemetrie, reine OS-APIs.
/// </summary>
public sealed class SystemSampler
{
    private ulong _lastIdle, _lastKernel, _lastUser;

    /// <summary>Systemweite CPU-Auslastung in Prozent (Differenz zum letzten Aufruf).</summary>
    public double SampleCpu()
    {
        // Returns 0 when the call fails, leaving the previous baseline in place.
        if (!NativeMethods.GetSystemTimes(out var idle, out var kernel, out var user)) return 0;
        var i = idle.Value; var k = kernel.Value; var u = user.Value;
        var idleDiff = i - _lastIdle;
        var sysDiff = (k - _lastKernel) + (u - _lastUser);
        // A zero kernel baseline means no earlier sample, so the first call only stores the
        // baseline and reports 0.
        var first = _lastKernel == 0; // erster Aufruf: noch keine verlässliche Differenz
        _lastIdle = i; _lastKernel = k; _lastUser = u;
        if (first || sysDiff == 0) return 0;
        // Kernel time includes idle time, so busy equals kernel plus user minus idle. Example:
        // kernel 80, user 20, idle 60 gives (100 - 60) * 100 / 100 = 40 %.
        return Math.Clamp((sysDiff - idleDiff) * 100.0 / sysDiff, 0, 100);
    }

    /// <summary>RAM als (genutzt, gesamt) in Byte.</summary>
    public (ulong UsedBytes, ulong TotalBytes) SampleMemory()
    {
        // dwLength must be set to the struct size before the call, or GlobalMemoryStatusEx fails.
        var ms = new NativeMethods.MEMORYSTATUSEX
        {
            dwLength = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>()
        };
        if (!NativeMethods.GlobalMemoryStatusEx(ref ms)) return (0, 0);
        return (ms.ullTotalPhys - ms.ullAvailPhys, ms.ullTotalPhys);
    }

    private long _lastRx, _lastTx;
    private DateTime _lastNet;

    /// <summary>Netto-Durchsatz in Byte/s als (Eingang, Ausgang) aus kumulativen Zählern aller aktiven Interfaces.</summary>
    public (double RxBps, double TxBps) SampleNetwork()
    {
        long rx = 0, tx = 0;
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                // Loopback and tunnel adapters are skipped, so only physical-adapter traffic is
                // summed.
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                var s = nic.GetIPStatistics();
                rx += s.BytesReceived;
                tx += s.BytesSent;
            }
        }
        catch { return (0, 0); }

        var now = DateTime.UtcNow;
        var dt = (now - _lastNet).TotalSeconds;
        var first = _lastNet == default;
        // Counters can shrink when an adapter goes down, so negative deltas are clamped to 0.
        // Example: 3,000,000 bytes over 2 s gives 1,500,000 B/s.
        var down = first || dt <= 0 ? 0 : Math.Max(0, (rx - _lastRx) / dt);
        var up = first || dt <= 0 ? 0 : Math.Max(0, (tx - _lastTx) / dt);
        // After a failed enumeration the baseline stays old, so the next rate averages over the
        // longer gap.
        _lastRx = rx; _lastTx = tx; _lastNet = now;
        return (down, up);
    }

    /// <summary>Belegung der festen Laufwerke.</summary>
    public IReadOnlyList<DriveSample> SampleDrives()
    {
        var list = new List<DriveSample>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // IsReady and the size properties can throw for removed drives, so each drive has
                // its own try.
                if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                list.Add(new DriveSample(d.Name.TrimEnd('\\'), d.VolumeLabel, d.TotalSize, d.AvailableFreeSpace));
            }
            catch { /* Laufwerk weg / nicht lesbar */ }
        }
        return list;
    }

    /// <summary>Akku-Status oder null, wenn kein Akku vorhanden (Desktop).</summary>
    public BatterySample? SampleBattery()
    {
        if (!NativeMethods.GetSystemPowerStatus(out var sp)) return null;
        // A BatteryLifePercent of 255 means the charge is unknown, which is treated as no battery.
        if ((sp.BatteryFlag & BatteryFlag.NoSystemBattery) != 0 || sp.BatteryLifePercent == 255) return null;
        int percent = sp.BatteryLifePercent;
        // This means mains power is connected, not necessarily that the battery is charging.
        bool charging = sp.ACLineStatus == AcLineStatus.Online;
        // Zero or negative lifetimes mean unknown and become null.
        TimeSpan? remaining = sp.BatteryLifeTime > 0
            ? TimeSpan.FromSeconds(sp.BatteryLifeTime)
            : null;
        return new BatterySample(percent, charging, remaining);
    }

    private readonly Dictionary<int, (TimeSpan Cpu, DateTime At)> _procLast = new();

    /// <summary>
    /// Top-Prozesse nach CPU und RAM, auf einen Prozess-Namen zusammengefasst.
    /// Mehrere Instanzen derselben Anwendung (helper.exe im gleichen Ordner, z.B. Edge)
    /// werden einmal mit aufsummierten Werten gelistet – sonst würden sie einander verdrängen
    /// und de facto doppelt angezeigt. Die PID ist die der Instanz mit dem größten Arbeitsspeicher.
    /// </summary>
    public IReadOnlyList<ProcessSample> SampleProcesses(int count)
    {
        var now = DateTime.UtcNow;
        var list = new List<ProcessSample>();
        var seen = new HashSet<int>();
        int cores = Environment.ProcessorCount;
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                if (p.Id == 0) continue;
                // Read before seen.Add, so an unreadable process drops out of _procLast.
                var cpuTime = p.TotalProcessorTime;
                seen.Add(p.Id);
                double cpu = 0;
                if (_procLast.TryGetValue(p.Id, out var last))
                {
                    var wall = (now - last.At).TotalMilliseconds;
                    if (wall > 0)
                        cpu = (cpuTime - last.Cpu).TotalMilliseconds / wall / cores * 100.0;
                }
                _procLast[p.Id] = (cpuTime, now);
                list.Add(new ProcessSample(p.Id, p.ProcessName, Math.Clamp(cpu, 0, 100), p.WorkingSet64));
            }
            catch { /* Zugriff verweigert / Prozess weg */ }
            finally { p.Dispose(); }
        }
        // beendete Prozesse aus dem Zustand entfernen
        foreach (var k in _procLast.Keys.Where(k => !seen.Contains(k)).ToList())
            _procLast.Remove(k);

        // Zusammenfassen: pro Name die Gruppensumme anzeigen.
        var grouped = list.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ProcessSample(g.OrderByDescending(x => x.MemoryBytes).First().Pid,
                                           g.Key, g.Sum(x => x.Cpu), g.Sum(x => x.MemoryBytes)))
            .OrderByDescending(p => p.Cpu)
            .ThenByDescending(p => p.MemoryBytes);
        // A count of zero or less returns an empty list.
        return grouped.Take(count).ToList();
    }
}
