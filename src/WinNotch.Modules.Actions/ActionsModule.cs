/*
 * Runs the power actions (lock, sleep, sign-out, restart, shutdown) and manages one delayed
 * shutdown through shutdown.exe. The view model calls Execute, ScheduleShutdown and
 * CancelScheduledShutdown. A one-second timer calls TickSchedule, which writes the remaining time
 * into a live activity and passes the target time back to the view model. The target time is kept
 * in _scheduled and saved under the "scheduled" setting, so InitializeAsync can restore a future
 * schedule after a restart. InitializeAsync must run first, since it sets _ctx and _vm.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using WinNotch.Core;
using WinNotch.Core.Interop;

namespace WinNotch.Modules.Actions;

public sealed class ActionsModule : INotchModule, IWidgetProvider
{
    /// <summary>
    /// Null until InitializeAsync runs, so ShowPanel, Execute and the schedule methods depend on it
    /// having run.
    /// </summary>
    private IModuleContext _ctx = null!;
    private ActionsViewModel _vm = null!;
    private readonly DispatcherTimer _scheduleTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Local target time of the pending shutdown, or null when none is pending; TickSchedule clears
    /// it once the time has passed.
    /// </summary>
    private DateTime? _scheduled;
    /// <summary>
    /// One reused activity: TickSchedule rewrites its Value each second and registers it with the
    /// host only when none with its Id is present.
    /// </summary>
    private readonly LiveActivity _activity = new("scheduled-shutdown", priority: 70)
    {
        Glyph = "\uE7E8",
        Accent = Palette.Orange,
        Label = "Herunterfahren",
        ModuleId = "actions",
    };

    public string Id => "actions";
    public string DisplayName => "Aktionen";
    public string IconGlyph => "\uE7E8";
    public int DefaultOrder => 70;

    public Task InitializeAsync(IModuleContext context, CancellationToken ct)
    {
        _ctx = context;
        _vm = new ActionsViewModel(this);
        _scheduleTimer.Tick += (_, _) => TickSchedule();

        // Geplanten Shutdown ueber Neustarts merken (nur in der Zukunft liegende).
        var saved = context.Settings.Get<DateTime?>("scheduled");
        // A saved time that is already past is ignored, so no countdown appears for a schedule
        // that has run out.
        if (saved is { } at && at > DateTime.Now)
        {
            _scheduled = at;
            _scheduleTimer.Start();
            // The immediate tick shows the countdown without waiting for the first interval.
            TickSchedule();
        }
        return Task.CompletedTask;
    }

    public Task ShutdownAsync()
    {
        // This only stops the local countdown and sends no /a, so a shutdown already handed to
        // shutdown.exe stays pending.
        _scheduleTimer.Stop();
        return Task.CompletedTask;
    }

    public FrameworkElement? CreateExpandedView() => new ActionsView { DataContext = _vm };

    public FrameworkElement? CreateDashboardTile() => null;

    public IEnumerable<WidgetDescriptor> Widgets =>
    [
        new("actions", "Energie", "\uE7E8", [WidgetSize.Medium, WidgetSize.Large]),
    ];

    /// <summary>
    /// The widgetId is not used; only the size matters, and Large selects the large layout.
    /// </summary>
    public FrameworkElement? CreateWidget(string widgetId, WidgetSize size) =>
        new ActionsWidget(size == WidgetSize.Large) { DataContext = _vm };

    internal void ShowPanel() => _ctx.Host.ShowModule(Id, expand: false);

    public FrameworkElement? CreateSettingsView() => null;

    internal void Execute(PowerAction a)
    {
        _ctx.Logger.Info($"Aktion: {a}");
        // The host collapses before the action runs, so the notch is already closed when lock or
        // sleep takes effect.
        _ctx.Host.Collapse();
        try
        {
            switch (a)
            {
                case PowerAction.Lock:
                    NativeMethods.LockWorkStation();
                    break;
                case PowerAction.Sleep:
                    NativeMethods.SetSuspendState(false, false, false);
                    break;
                case PowerAction.SignOut:
                    NativeMethods.ExitWindowsEx(0, 0); // 0 = abmelden
                    break;
                case PowerAction.Restart:
                    // /t 0 acts at once, because the view model's confirmation countdown has
                    // already provided the delay.
                    Shutdown("/r /t 0");
                    break;
                case PowerAction.Shutdown:
                    Shutdown("/s /t 0");
                    break;
            }
        }
        catch (Exception ex)
        {
            // A failing native call or process start is only logged; the caller gets no result.
            _ctx.Logger.Error($"Aktion {a} fehlgeschlagen", ex);
        }
    }

    internal void ScheduleShutdown(TimeSpan delay)
    {
        // The abort waits for exit, so it finishes before the new /s command is issued and cannot
        // cancel it.
        if (_scheduled is not null) Shutdown("/a", wait: true); // altes zuerst abbrechen
        // Fractional seconds are truncated: a 30-minute delay gives "/s /t 1800", and 90.7 s gives
        // "/t 90".
        Shutdown($"/s /t {(int)delay.TotalSeconds}");
        // The target is taken after shutdown.exe is started, so it can lie slightly after the
        // deadline Windows holds.
        _scheduled = DateTime.Now + delay;
        _ctx.Settings.Set("scheduled", _scheduled);
        _scheduleTimer.Start();
        TickSchedule();
        _ctx.Notifications.Show(new NotchNotification
        {
            Title = $"Herunterfahren um {_scheduled:HH:mm} Uhr geplant",
            Message = "Abbrechen im Modul Aktionen oder per Klick auf die Pille.",
            Glyph = "\uE7E8",
            Accent = Palette.Orange,
            Duration = TimeSpan.FromSeconds(4),
        });
    }

    internal void CancelScheduledShutdown()
    {
        // Does nothing when no schedule is known, so no /a is sent in that case.
        if (_scheduled is null) return;
        Shutdown("/a");
        _scheduled = null;
        _ctx.Settings.Set<DateTime?>("scheduled", null);
        _scheduleTimer.Stop();
        _ctx.LiveActivities.Remove(_activity.Id);
        _vm.UpdateSchedule(null);
        _ctx.Notifications.Show(new NotchNotification
        {
            Title = "Geplantes Herunterfahren abgebrochen",
            Glyph = "\uE73E",
            Accent = Palette.Green,
            Duration = TimeSpan.FromSeconds(3),
        });
    }

    private void TickSchedule()
    {
        // With no schedule, the timer stops itself from inside its own tick.
        if (_scheduled is not { } t) { _scheduleTimer.Stop(); return; }
        var r = t - DateTime.Now;
        // At or past the deadline the state is cleared but the timer keeps running. The next tick
        // takes the null branch and stops it.
        if (r <= TimeSpan.Zero)
        {
            _scheduled = null;
            _ctx.LiveActivities.Remove(_activity.Id);
            _vm.UpdateSchedule(null);
            return;
        }
        // With 1 h 5 min 3 s left this shows "1:05:03"; with 4 min 7 s left it shows "04:07".
        // TotalHours is truncated, so hours can go past 23.
        _activity.Value = r.TotalHours >= 1
            ? $"{(int)r.TotalHours}:{r.Minutes:00}:{r.Seconds:00}"
            : $"{r.Minutes:00}:{r.Seconds:00}";
        // The activity is added only when absent. After that, the same instance is updated on each
        // tick.
        if (_ctx.LiveActivities.Get(_activity.Id) is null) _ctx.LiveActivities.Set(_activity);
        _vm.UpdateSchedule(_scheduled);
    }

    private static void Shutdown(string args, bool wait = false)
    {
        // shutdown.exe — robuster (inkl. /a, /t) als Win32Shutdown.
        var psi = new ProcessStartInfo("shutdown.exe", args) { CreateNoWindow = true, UseShellExecute = false };
        // Only a wait: true call (the abort before a new schedule) is awaited, so it cannot cancel
        // the schedule after it; the exit code is never checked.
        using var p = Process.Start(psi);
        // p? is needed because Process.Start can return null.
        if (wait) p?.WaitForExit();
    }
}
