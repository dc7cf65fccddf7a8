/*
 * Feeds one shared SystemViewModel with CPU, memory, network, battery, drive and process samples
 * from SystemSampler on a DispatcherTimer. Every view, tile and widget it creates binds to that
 * same view model. InitializeAsync wires the timer and the host's expansion event and takes a
 * first sample. Host expansion sets the sampling rate, while OnShown and OnHidden decide how much
 * extra work each tick does. Kill requests from the view model come back through Kill, which ends
 * the processes and reports the result as a notification.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using WinNotch.Core;

namespace WinNotch.Modules.SystemInfo;

public sealed class SystemModule : INotchModule, IVisibilityAware, IWidgetProvider
{
    public string Id => "system";
    public string DisplayName => "System";
    public string IconGlyph => "\uE9D9";
    public int DefaultOrder => 50;

    /// <summary>
    /// Assigned in InitializeAsync; every member that reads _ctx relies on that having run first.
    /// </summary>
    private IModuleContext _ctx = null!;
    private readonly SystemSampler _sampler = new();
    private readonly SystemViewModel _vm = new();
    private readonly DispatcherTimer _timer = new();
    private bool _visible;
    /// <summary>
    /// Set while a process sample runs on the thread pool, so overlapping requests from ticks,
    /// OnShown and Kill are dropped rather than queued.
    /// </summary>
    private bool _procBusy;
    /// <summary>
    /// Tick counter that Sample uses to run the slower samplers only on some ticks.
    /// </summary>
    private int _ticks;

    public Task InitializeAsync(IModuleContext context, CancellationToken ct)
    {
        _ctx = context;
        _vm.KillAction = Kill;
        _timer.Tick += (_, _) => Sample();
        _ctx.Host.ExpandedChanged += OnExpandedChanged;
        Sample();
        UpdateRate();
        return Task.CompletedTask;
    }

    public Task ShutdownAsync() { _ctx.Host.ExpandedChanged -= OnExpandedChanged; _timer.Stop(); return Task.CompletedTask; }

    private void OnExpandedChanged(object? sender, EventArgs e) => UpdateRate();

    public FrameworkElement CreateExpandedView() => new SystemView { DataContext = _vm };
    public FrameworkElement? CreateDashboardTile() => new SystemTile { DataContext = _vm };

    public IEnumerable<WidgetDescriptor> Widgets => new[]
    {
        new WidgetDescriptor("system", "System", "\uE9D9",
            new[] { WidgetSize.Medium, WidgetSize.Small })
    };

    /// <summary>
    /// Every size other than Small gets the full tile.
    /// </summary>
    public FrameworkElement? CreateWidget(string widgetId, WidgetSize size) =>
        size != WidgetSize.Small
            ? new SystemTile { DataContext = _vm }
            : new SystemSmallWidget { DataContext = _vm };
    public FrameworkElement? CreateSettingsView() => null;
    /// <summary>
    /// Refreshes drives and processes at once instead of waiting for the next matching tick.
    /// </summary>
    public void OnShown()  { _visible = true;  _vm.SetDrives(_sampler.SampleDrives()); SampleProcessesAsync(); UpdateRate(); }
    public void OnHidden() { _visible = false; UpdateRate(); }

    private void UpdateRate()
    {
        // The interval follows only the host's expanded state: 1 s when expanded, 5 s when
        // collapsed. The timer keeps running while hidden; only Sample's visibility checks change.
        _timer.Interval = TimeSpan.FromSeconds(_ctx.Host.IsExpanded ? 1 : 5);
        if (!_timer.IsEnabled) _timer.Start();
    }

    private void Sample()
    {
        _vm.Push(_sampler.SampleCpu(), _sampler.SampleMemory(), _sampler.SampleNetwork());
        // Post-increment: the first call sees 0 and samples the battery, then every tenth call
        // after that (calls 1, 11, 21…). The checks below see the incremented value.
        if (_ticks++ % 10 == 0) _vm.SetBattery(_sampler.SampleBattery());
        // While hidden, drives are read only when the list is still empty, so bound views get one
        // initial set.
        if (_visible)
        {
            // With the incremented counter, processes refresh every second tick and drives every
            // fifteenth tick while visible.
            if (_ticks % 2 == 0) SampleProcessesAsync();
            if (_ticks % 15 == 0) _vm.SetDrives(_sampler.SampleDrives());
        }
        else if (_vm.Drives.Count == 0) _vm.SetDrives(_sampler.SampleDrives());
    }

    private async void SampleProcessesAsync()
    {
        if (_procBusy) return;
        _procBusy = true;
        try
        {
            // The top five processes are sampled off the UI thread. The await resumes on the
            // captured dispatcher context, so SetProcesses updates the bound collection on the UI
            // thread.
            var list = await Task.Run(() => _sampler.SampleProcesses(5));
            _vm.SetProcesses(list);
        }
        catch (Exception ex) { _ctx.Logger.Warn("Prozessliste fehlgeschlagen", ex); }
        finally { _procBusy = false; }
    }

    private void Kill(ProcessRow row)
    {
        // Count of successful kills; it picks the title, message, glyph and accent below.
        int ok = 0;
        // Matches by name, so every process sharing row.Name is ended, not only row.Pid.
        foreach (var p in Process.GetProcessesByName(row.Name))
        {
            try { p.Kill(); ok++; }
            catch (Exception ex) { _ctx.Logger.Warn($"Prozess {row.Name} ({p.Id}) nicht beendbar", ex); }
            finally { p.Dispose(); }
        }
        // With two or more kills the message shows the count, with none it shows the access hint,
        // and with exactly one it is null.
        _ctx.Notifications.Show(new NotchNotification
        {
            Title = ok > 0 ? $"„{row.Name}“ beendet" : $"„{row.Name}“ konnte nicht beendet werden",
            Message = ok > 1 ? $"{ok} Prozesse" : ok == 0 ? "Zugriff verweigert – eventuell Administratorrechte nötig" : null,
            Glyph = ok > 0 ? "\uE73E" : "\uE7BA",
            Accent = ok > 0 ? Palette.Green : Palette.Orange,
            Sound = NotificationSound.None,
            Duration = TimeSpan.FromSeconds(3)
        });
        // Refreshes the list so ended processes disappear; this is skipped if a sample is already
        // running.
        SampleProcessesAsync();
    }

}
