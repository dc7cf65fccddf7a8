/*
 * Runs countdown timers and stopwatches for the notch. Two engines hold the state, a view model
 * feeds the views, and this class connects them to settings, notifications, live activities,
 * hotkeys and power events. Each engine Changed event saves the affected list, re-checks the
 * shared tick timer and refreshes the live activities, except while Restore is loading saved data.
 * One DispatcherTimer drives timer expiry and UI refreshes, and it runs only while something is
 * counting. A finished timer is routed by its end action to a notification, a session lock,
 * opening a target, or a cancellable 30-second countdown to shutdown or sleep.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using WinNotch.Core;
using WinNotch.Core.Interop;
using WinNotch.Core.Ui;
using WinNotch.Modules.TimerStopwatch.Model;

namespace WinNotch.Modules.TimerStopwatch;

public sealed class TimerStopwatchModule : INotchModule, IVisibilityAware, IWidgetProvider
{
    /// <summary>
    /// Used as the module Id and stamped on every live activity and on most notifications this
    /// module shows.
    /// </summary>
    public const string ModuleId = "timer-stopwatch";

    public string Id => ModuleId;
    public string DisplayName => "Timer & Stoppuhr";
    public string IconGlyph => "\uE916";
    public int DefaultOrder => 10;

    private IModuleContext _ctx = null!;

    private TimerEngine _timers = null!;
    private StopwatchEngine _stopwatches = null!;
    private TimerViewModel _vm = null!;
    /// <summary>
    /// Gates the per-tick view model refresh; set by OnShown and cleared by OnHidden.
    /// </summary>
    private bool _visible;
    /// <summary>
    /// True only inside Restore, so that events raised while loading are ignored by Changed.
    /// </summary>
    private bool _restoring;
    private readonly DispatcherTimer _tick = new();
    /// <summary>
    /// These activity instances are created once and reused, and later updates change their
    /// properties in place.
    /// </summary>
    private readonly LiveActivity _timerActivity = new("timer", 60) { Glyph = "\uE916", ModuleId = ModuleId };
    private readonly LiveActivity _stopwatchActivity = new("stopwatch", 50) { Glyph = "\uE916", Accent = Palette.Orange, ModuleId = ModuleId };
    private readonly LiveActivity _shutdownActivity = new("timer-shutdown", 100) { Glyph = "\uE7E8", Accent = Palette.Orange, ModuleId = ModuleId };

    internal TimerViewModel ViewModel => _vm;

    public Task InitializeAsync(IModuleContext context, CancellationToken ct)
    {
        _ctx = context;
        var clock = TimeProvider.System;
        _timers = new TimerEngine(clock);
        _stopwatches = new StopwatchEngine(clock);

        // Handlers are attached before Restore, so any event the engines raise while loading is
        // already wired up; Changed ignores it while _restoring is set.
        _timers.Finished += OnTimerFinished;
        _timers.Changed += () => Changed("timers");
        _stopwatches.Changed += () => Changed("stopwatches");

        Restore();
        // The view model is created after Restore, so it starts with the loaded timers and
        // stopwatches; UpdateActivities does nothing until it exists.
        _vm = new TimerViewModel(_timers, _stopwatches, context.Settings);

        _tick.Tick += (_, _) => OnTick();
        RegisterHotkeys();
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        // One immediate tick processes loaded timers and publishes the live activities;
        // UpdateTickRate then starts the timer only if something is running.
        OnTick();
        UpdateTickRate();
        return Task.CompletedTask;
    }

    public Task ShutdownAsync()
    {
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        _tick.Stop();
        // Both lists are written on exit, whether or not they changed since the last save.
        Persist("timers");
        Persist("stopwatches");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cheap periodic work. The tick interval adapts (see <see cref="UpdateTickRate"/>): 200 ms while
    /// a timer runs, 100 ms while a stopwatch runs (to keep its hundredths alive), stopped when idle.
    /// UI refreshes only happen while the panel/tile is open.
    /// </summary>
    private void OnTick()
    {
        // Tick runs whether or not the panel is visible, so timers finish and the live activity
        // stays current even when the panel is closed.
        _timers.Tick();
        if (_visible)
        {
            _vm.RefreshTimes();
        }
        UpdateActivities();
    }

    /// <summary>Re-evaluates whether the tick timer needs to run at all and at which cadence.</summary>
    private void UpdateTickRate()
    {
        var anyTimerRunning = _timers.Timers.Any(t => t.State == TimerState.Running);
        var anyStopwatchRunning = _stopwatches.AnyRunning;

        if (!anyTimerRunning && !anyStopwatchRunning)
        {
            _tick.Stop();
            return;
        }

        // When a stopwatch and a timer both run, the stopwatch wins and the interval is 100 ms;
        // changing Interval on a running timer needs no restart.
        _tick.Interval = TimeSpan.FromMilliseconds(anyStopwatchRunning ? 100 : 200);
        if (!_tick.IsEnabled)
        {
            _tick.Start();
        }
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode != PowerModes.Resume)
        {
            return;
        }

        // The wall clock jumped while we were suspended — recompute immediately instead of
        // waiting for the next timer tick. (Queued behind anything else on the dispatcher.)
        Application.Current?.Dispatcher.BeginInvoke(OnTick);
    }

    private void Changed(string what)
    {
        // Restore triggers engine events while loading; without this check, loading would save the
        // data straight back and update the tick and activities in the middle of loading.
        if (_restoring)
        {
            return;
        }

        Persist(what);
        UpdateTickRate();
        UpdateActivities();
    }

    // ---------------------------------------------------------------- live activity

    private void UpdateActivities()
    {
        // Null only before InitializeAsync has created the view model.
        if (_vm is null)
        {
            return;
        }

        var store = _ctx.LiveActivities;

        var soonest = _timers.Soonest;
        // The soonest timer is shown; with three unfinished timers and ActiveCount 3, a timer
        // named "Tea" is labelled "Tea +2".
        if (soonest is not null)
        {
            var remaining = _timers.Remaining(soonest);
            // At 1:01 the notch would alternately say "1 min" and "60 s"; show seconds for the final minute.
            _timerActivity.Label = _timers.Timers.Count(t => t.State != TimerState.Finished) > 1
                ? $"{soonest.Name} +{_timers.ActiveCount - 1}"
                : soonest.Name;
            // Example: a running timer with 42.3 s left shows "43 s" because of the Math.Ceiling;
            // a paused one with the same time left uses FormatCountdown.
            _timerActivity.Value = soonest.State == TimerState.Running && remaining.TotalSeconds < 60
                ? $"{Math.Ceiling(remaining.TotalSeconds):0} s"
                : TimerViewModel.FormatCountdown(remaining);
            _timerActivity.Progress = _timers.RemainingFraction(soonest);
            _timerActivity.Glyph = soonest.State == TimerState.Running ? "\uE916" : "\uE769";
            _timerActivity.Pulse = soonest.State == TimerState.Running && remaining.TotalSeconds <= 10;
            // Set is called only when the store has no entry for this id; after that only the
            // properties of the same instance are changed.
            if (store.Get(_timerActivity.Id) is null)
            {
                store.Set(_timerActivity);
            }
        }
        else if (store.Get(_timerActivity.Id) is not null)
        {
            _timerActivity.Pulse = false;
            store.Remove(_timerActivity.Id);
        }

        // Only the first running stopwatch in list order is shown, even if several are running.
        var watch = _stopwatches.Stopwatches.FirstOrDefault(w => _stopwatches.IsRunning(w.Id));
        if (watch is not null)
        {
            _stopwatchActivity.Label = watch.Name;
            _stopwatchActivity.Value = StopwatchEngine.Format(_stopwatches.Elapsed(watch.Id), false, 1);
            if (store.Get(_stopwatchActivity.Id) is null)
            {
                store.Set(_stopwatchActivity);
            }
        }
        else if (store.Get(_stopwatchActivity.Id) is not null)
        {
            store.Remove(_stopwatchActivity.Id);
        }
    }

    // ---------------------------------------------------------------- finish / end action

    private void OnTimerFinished(CountdownTimer t, bool late)
    {
        // Falls back to the current time if the timer has no recorded finish time; late
        // notifications show this time in local HH:mm.
        var when = (t.FinishedAtUtc ?? DateTimeOffset.UtcNow).ToLocalTime();
        var title = late ? $"Timer „{t.Name}“ ist um {when:HH:mm} abgelaufen" : $"Timer „{t.Name}“ ist abgelaufen";

        var repeatSound = _ctx.Settings.Get("repeatSound", true);
        // These extend or remove the same timer by id; only the default case attaches them to its
        // notification.
        var redo = new[]
        {
            new NotchAction("+1 min", () => _timers.Add(t.Id, TimeSpan.FromMinutes(1))),
            new NotchAction("+5 min", () => _timers.Add(t.Id, TimeSpan.FromMinutes(5))),
            new NotchAction("Stopp", () => _timers.Remove(t.Id), destructive: true),
        };

        switch (t.EndAction)
        {
            // Only a notification is shown here; the timer is not removed.
            case TimerEndAction.Repeat:
                _ctx.Notifications.Show(new NotchNotification
                {
                    Title = $"Intervall „{t.Name}“",
                    Message = $"Nächste Runde läuft ({TimerEngine.DefaultName(t.Duration)})",
                    Glyph = "\uE8EE",
                    Sound = NotificationSound.Click,
                    ModuleId = Id,
                });
                break;

            case TimerEndAction.LockPc:
                _ctx.Notifications.Show(new NotchNotification
                {
                    Title = title,
                    Message = "PC wird gesperrt",
                    Glyph = "\uE72E",
                    Sound = NotificationSound.Click,
                });
                _timers.Remove(t.Id);
                // A timer that ran out while the app was not running still notifies, but does not
                // lock the PC after the fact.
                if (!late)
                {
                    NativeMethods.LockWorkStation();
                }
                break;

            case TimerEndAction.Sleep:
            case TimerEndAction.Shutdown:
                _timers.Remove(t.Id);
                // Sleep or shutdown happens only for a timer that finished on time, and only after
                // a cancellable countdown; a late finish gets a silent notice instead.
                if (!late)
                {
                    StartPowerCountdown(t.EndAction == TimerEndAction.Shutdown, t.Name);
                }
                else
                {
                    _ctx.Notifications.Show(new NotchNotification { Title = title, Glyph = "\uE7E8", Sound = NotificationSound.Silent });
                }
                break;

            case TimerEndAction.OpenTarget:
                _timers.Remove(t.Id);
                _ctx.Notifications.Show(new NotchNotification { Title = title, Message = t.Target, Glyph = "\uE8A7" });
                // The notification is shown even when the target is blank; opening is skipped when
                // late, and a start failure is only logged.
                if (!late && !string.IsNullOrWhiteSpace(t.Target))
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(t.Target!) { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        _ctx.Logger.Warn("Ziel konnte nicht geöffnet werden", ex);
                    }
                }
                break;

            default: // SoundAndMessage
                // Example: an on-time SoundAndMessage timer gets Alarm, repeated if the
                // repeatSound setting is on; a late one gets Click; any other end action that
                // reaches this case on time stays Silent.
                var loopSound = t.EndAction == TimerEndAction.SoundAndMessage && !late;
                _ctx.Notifications.Show(new NotchNotification
                {
                    Title = title,
                    Message = late ? "Während der Abwesenheit abgelaufen" : $"{TimerEngine.DefaultName(t.Duration)} · {when:HH:mm} Uhr",
                    Glyph = "\uE916",
                    Accent = Palette.Accent,
                    Sticky = true,
                    Sound = loopSound ? NotificationSound.Alarm : late ? NotificationSound.Click : NotificationSound.Silent,
                    RepeatSound = loopSound && repeatSound,
                    Actions = redo,
                    ModuleId = Id,
                    Dismissed = () =>
                    {
                        // Nur auflösen, wenn der Timer noch (hängend) da ist — nie einen laufenden Nachzähler killen.
                        var current = _timers.Get(t.Id);
                        if (current?.State == TimerState.Finished)
                        {
                            _timers.Remove(t.Id);
                        }
                    },
                });
                break;
        }
    }

    /// <summary>30-s-Countdown mit Abbruch für Energiesparmodus/Herunterfahren.</summary>
    private void StartPowerCountdown(bool shutdown, string name)
    {
        // The deadline uses wall-clock UTC, so the displayed seconds follow real time even if
        // ticks are delayed.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        var countdown = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        NotchNotification? note = null;
        var cancelled = false;

        // Stops the countdown and removes the activity, but does not dismiss the notification;
        // callers that need that do it themselves.
        void Cancel()
        {
            cancelled = true;
            countdown.Stop();
            _ctx.LiveActivities.Remove(_shutdownActivity.Id);
        }

        _shutdownActivity.Label = shutdown ? "Herunterfahren" : "Energiesparen";
        // Clicking the activity dismisses the notification too, while the notification's own
        // cancel button only calls Cancel.
        _shutdownActivity.Click = () => { if (note is not null) _ctx.Notifications.Dismiss(note); Cancel(); };
        _ctx.LiveActivities.Set(_shutdownActivity);

        countdown.Tick += (_, _) =>
        {
            var left = deadline - DateTime.UtcNow;
            // Example: 12.3 s left shows "13 s" with a progress of 0.41; after the deadline the
            // value stays at "0 s".
            _shutdownActivity.Value = $"{Math.Max(0, Math.Ceiling(left.TotalSeconds)):0} s";
            _shutdownActivity.Progress = Math.Clamp(left.TotalSeconds / 30, 0, 1);
            // The power action runs on the first tick at or after the deadline, and only if
            // neither cancel path has run.
            if (left > TimeSpan.Zero || cancelled)
            {
                return;
            }

            Cancel();
            if (note is not null) _ctx.Notifications.Dismiss(note);
            if (shutdown)
            {
                // Runs the system shutdown command with a zero delay and no console window.
                Process.Start(new ProcessStartInfo("shutdown", "/s /t 0") { CreateNoWindow = true, UseShellExecute = false });
            }
            else
            {
                // hibernate is false, so this requests sleep rather than hibernation.
                NativeMethods.SetSuspendState(hibernate: false, forceCritical: false, disableWakeEvent: false);
            }
        };
        // note is assigned below, before this method returns; ticks run later on the same
        // dispatcher, so the closures see the notification.
        countdown.Start();

        note = new NotchNotification
        {
            Title = shutdown ? "PC wird in 30 Sekunden heruntergefahren" : "PC geht in 30 Sekunden in den Energiesparmodus",
            Message = $"Timer „{name}“ ist abgelaufen",
            Glyph = "\uE7E8",
            Accent = Palette.Orange,
            Sticky = true,
            Sound = NotificationSound.Alarm,
            Actions = [new NotchAction("Abbrechen", Cancel, destructive: true)],
        };
        _ctx.Notifications.Show(note);
    }

    // ---------------------------------------------------------------- hotkeys

    private void RegisterHotkeys()
    {
        var h = _ctx.Hotkeys;
        h.Register("timer.open", "Timer-Panel öffnen", "Ctrl+Alt+T", () =>
        {
            // Switches to the first tab before showing the module, so the input that gets focus
            // belongs to the timer view.
            _vm.Tab = 0;
            _ctx.Host.ShowModule(Id, userRequest: true);
            _vm.RequestInputFocus();
        });
        h.Register("timer.toggle", "Timer bzw. Stoppuhr starten/pausieren", "Ctrl+Alt+Space", ToggleActive);
        h.Register("stopwatch.lap", "Stoppuhr: Runde erfassen", "Ctrl+Alt+L", () =>
        {
            // Lap and reset do nothing when no stopwatch is selected.
            if (_vm.SelectedStopwatchId is { } id) _stopwatches.Lap(id);
        });
        h.Register("stopwatch.reset", "Stoppuhr zurücksetzen", "Ctrl+Alt+R", () =>
        {
            if (_vm.SelectedStopwatchId is { } id) _stopwatches.Reset(id);
        });
    }

    private void ToggleActive()
    {
        // Priority: a running stopwatch or the stopwatch tab (1) wins; otherwise the soonest timer
        // is toggled; with no timer at all a stopwatch is created or picked and toggled.
        if (_stopwatches.AnyRunning || _vm.Tab == 1)
        {
            if (_vm.EnsureStopwatch() is { } watch) _stopwatches.Toggle(watch);
            return;
        }
        if (_timers.Soonest is { } soonest)
        {
            _timers.Toggle(soonest.Id);
        }
        else if (_vm.EnsureStopwatch() is { } watch)
        {
            _stopwatches.Toggle(watch);
        }
    }

    // ---------------------------------------------------------------- persistence

    private void Persist(string what)
    {
        var settings = _ctx.Settings;
        // The keys match the ones Restore reads; any other value of what is ignored.
        switch (what)
        {
            case "timers":
                settings.SaveData("timers", _timers.Snapshot());
                break;
            case "stopwatches":
                settings.SaveData("stopwatches", _stopwatches.Snapshot());
                break;
        }
    }

    private void Restore()
    {
        _restoring = true;
        try
        {
            var settings = _ctx.Settings;
            // With restore turned off nothing is loaded; the finally block still clears
            // _restoring.
            if (!settings.Get("restore", true))
            {
                return;
            }
            // A missing entry loads as an empty list; any exception is logged, and the module
            // starts with whatever the engines hold at that point.
            _timers.Restore(settings.LoadData<List<CountdownTimer>>("timers") ?? []);
            _stopwatches.Restore(settings.LoadData<List<NamedStopwatch>>("stopwatches") ?? []);
        }
        catch (Exception ex)
        {
            _ctx.Logger.Warn("Timer konnten nicht wiederhergestellt werden", ex);
        }
        finally
        {
            _restoring = false;
        }
    }

    // ---------------------------------------------------------------- UI hosting

    public FrameworkElement CreateExpandedView() => new TimerView(_vm);

    public FrameworkElement CreateDashboardTile() => new TimerTile(_vm);

    public IEnumerable<WidgetDescriptor> Widgets =>
    [
        new WidgetDescriptor("timer", "Timer", "\uE916", [WidgetSize.Medium, WidgetSize.Small]),
    ];

    /// <summary>
    /// Small gets its own widget bound through DataContext; every other size uses the dashboard
    /// tile.
    /// </summary>
    public FrameworkElement CreateWidget(string widgetId, WidgetSize size) => size switch
    {
        WidgetSize.Small => new TimerSmallWidget { DataContext = _vm },
        _ => new TimerTile(_vm),
    };

    public FrameworkElement CreateSettingsView()
    {
        var s = _ctx.Settings;
        return SettingsUi.Page(
            SettingsUi.Card(
                SettingsUi.Switch("Ton wiederholen bis zur Bestätigung", "Der Alarm läutet höchstens eine Minute.",
                    () => s.Get("repeatSound", true), v => s.Set("repeatSound", v)),
                SettingsUi.Switch("Timer nach Neustart wiederherstellen", "Laufende Timer und Stoppuhren überstehen einen Neustart.",
                    () => s.Get("restore", true), v => s.Set("restore", v))),
            SettingsUi.Hint("Tastenkürzel: Strg+Alt+T Timer, Strg+Alt+Leertaste Start/Pause, " +
                            "Strg+Alt+L Runde, Strg+Alt+R Stoppuhr zurücksetzen."));
    }

    public void OnShown()
    {
        _visible = true;
        // Refreshes immediately so the view is up to date even when the tick timer is stopped.
        _vm.RefreshTimes();
        UpdateTickRate();
    }

    public void OnHidden()
    {
        _visible = false;
        UpdateTickRate();
    }
}
