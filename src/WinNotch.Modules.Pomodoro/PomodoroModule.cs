/*
 * Runs a Pomodoro engine as a notch module and connects it to a view model, a global hotkey, a
 * live activity, notifications and saved state. InitializeAsync restores saved data first and only
 * then builds the view model and starts a DispatcherTimer that drives the engine. Each engine
 * Changed event saves state, adjusts the tick rate, updates the live activity and broadcasts the
 * current phase through WeakReferenceMessenger. PhaseCompleted posts a notification and can lock
 * the workstation. ShutdownAsync stops the timer and saves one last time.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using WinNotch.Core;
using WinNotch.Core.Interop;
using WinNotch.Core.Ui;
using WinNotch.Modules.Pomodoro.Model;

namespace WinNotch.Modules.Pomodoro;

/// <summary>
/// Pomodoro – eigenständiges Modul mit Tagesstatistik.
/// </summary>
public sealed class PomodoroModule : INotchModule, IVisibilityAware, IWidgetProvider
{
    public const string ModuleId = "pomodoro";

    /// <summary>
    /// Gespeicherter Zustand: laufende Sitzung und Aufzeichnungen. Auch das Format der alten Timer-Datei.
    /// </summary>
    internal sealed record PomodoroState(PomodoroSession? Session, List<PomodoroRecord> Records);

    /// <summary>
    /// Starts at 250 ms; UpdateTickRate switches it to one minute while nothing is counting down.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// One instance is reused for the whole module lifetime: UpdateActivity changes its properties
    /// in place and registers it with LiveActivities only when it is missing.
    /// </summary>
    private readonly LiveActivity _activity = new(ModuleId, 60)
    {
        Glyph = FocusGlyph,
        ModuleId = ModuleId,
    };

    private IModuleContext _ctx = null!;
    private PomodoroEngine _engine = null!;
    private PomodoroViewModel _vm = null!;
    /// <summary>
    /// Date seen on the previous tick; OnTick compares it with the engine's date to catch midnight.
    /// </summary>
    private DateOnly _lastDay;
    /// <summary>
    /// True only while Restore runs, so OnChanged does not save, broadcast or touch the view model
    /// while the engine is being loaded.
    /// </summary>
    private bool _restoring;

    public string Id => ModuleId;
    public string DisplayName => "Pomodoro";

    /// <summary>Fokus-Symbol.</summary>
    private const string FocusGlyph = "\uE7C1";

    public string IconGlyph => FocusGlyph;

    public int DefaultOrder => 12;

    public Task InitializeAsync(IModuleContext context, CancellationToken ct)
    {
        _ctx = context;
        _engine = new PomodoroEngine(TimeProvider.System);
        _engine.PhaseCompleted += OnPhaseCompleted;
        _engine.Changed += OnChanged;

        // Restore runs before the view model is built, so the view model starts from the restored
        // session and records.
        Restore();
        _vm = new PomodoroViewModel(_engine, context.Settings);

        _tick.Tick += (_, _) => OnTick();
        // Seeded here so the first OnTick does not see a day change.
        _lastDay = _engine.Today;

        // Globales Tastenkürzel: startet/pausiert die Fokussitzung von überall.
        context.Hotkeys.Register("pomodoro.start", "Fokus-Sitzung starten/pausieren", "Ctrl+Alt+F", () =>
        {
            // An existing session is paused or resumed; without one, a new session starts with the
            // profile and task name currently chosen in the view model.
            if (_engine.IsActive)
                _engine.Toggle();
            else
                _engine.Start(_vm.CurrentProfile, _vm.TaskName);
        });

        // SystemEvents events are static, so ShutdownAsync must remove this handler or the module
        // stays referenced.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;

        // One immediate tick syncs the view and the live activity with the restored session;
        // UpdateTickRate then starts the timer.
        OnTick();
        UpdateTickRate();
        // Sent through the dispatcher, after every module has started: Ambient and Media register
        // for the message only after this module, and the messenger does not replay it.
        Dispatcher.CurrentDispatcher.InvokeAsync(SendMessage);
        return Task.CompletedTask;
    }

    public Task ShutdownAsync()
    {
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        _tick.Stop();
        // Saves the final state, including a running session, so the next start can restore it.
        Persist();
        return Task.CompletedTask;
    }

    public FrameworkElement CreateExpandedView() => new PomodoroView(_vm);
    public FrameworkElement CreateDashboardTile() => new PomodoroTile(_vm);

    /// <summary>
    /// Widget „Pomodoro": groß als Kachel, klein als Mini-Widget.
    /// </summary>
    public IEnumerable<WidgetDescriptor> Widgets =>
    [
        new WidgetDescriptor(ModuleId, "Pomodoro", FocusGlyph, [WidgetSize.Large, WidgetSize.Small]),
    ];

    /// <summary>
    /// widgetId is ignored; only the size chooses between the mini widget and the tile.
    /// </summary>
    public FrameworkElement? CreateWidget(string widgetId, WidgetSize size) =>
        // Klein: Mini-Widget, sonst die Kachel.
        size == WidgetSize.Small
            ? new PomodoroSmallWidget { DataContext = _vm }
            : new PomodoroTile(_vm);

    /// <summary>
    /// Each control reads and writes module settings directly when it changes. The custom-profile
    /// sliders only store values here, and nothing in this class reads them back.
    /// </summary>
    public FrameworkElement? CreateSettingsView() => SettingsUi.Page(
        SettingsUi.Card(
            SettingsUi.Switch("Pausen automatisch starten", null, () => _vm.AutoBreaks, v => _vm.AutoBreaks = v),
            SettingsUi.Switch("Fokus automatisch starten", "Sonst fragt die Notch \"Fokus starten?\".", () => _vm.AutoFocus, v => _vm.AutoFocus = v),
            SettingsUi.Slider("Tagesziel", null, 1, 20, 1, () => _ctx.Settings.Get("dailyGoal", 8), v =>
            {
                _ctx.Settings.Set("dailyGoal", (int)v);
                // Refreshes the stats at once so the progress toward the daily goal reflects the
                // new value.
                _vm.UpdateStats();
            }, v => $"{v:0} Pomodoros")),
        SettingsUi.Card(
            SettingsUi.Slider("Eigenes Profil: Fokus", null, 5, 90, 5, () => _ctx.Settings.Get("customFocus", 30), v => _ctx.Settings.Set("customFocus", (int)v), v => $"{v:0} min"),
            SettingsUi.Slider("Kurze Pause", null, 1, 30, 1, () => _ctx.Settings.Get("customShort", 5), v => _ctx.Settings.Set("customShort", (int)v), v => $"{v:0} min"),
            SettingsUi.Slider("Lange Pause", null, 5, 60, 5, () => _ctx.Settings.Get("customLong", 20), v => _ctx.Settings.Set("customLong", (int)v), v => $"{v:0} min"),
            SettingsUi.Slider("Runden bis zur langen Pause", null, 2, 8, 1, () => _ctx.Settings.Get("customRounds", 4), v => _ctx.Settings.Set("customRounds", (int)v), v => $"{v:0}")),
        SettingsUi.Card(
            SettingsUi.Switch("Gong am Phasenende", null, () => _ctx.Settings.Get("gong", true), v => _ctx.Settings.Set("gong", v)),
            SettingsUi.Switch("PC in der langen Pause sperren", "Erzwingt eine echte Pause vom Bildschirm.", () => _ctx.Settings.Get("lockOnLongBreak", false), v => _ctx.Settings.Set("lockOnLongBreak", v))),
        SettingsUi.Hint("Hintergrundgeräusche und Spotify lassen sich in ihren Modulen an die Fokusphasen koppeln. Tastenkürzel: Strg+Alt+F."));

    public void OnShown() { _vm.UpdateStats(); _vm.RefreshTimes(); }
    public void OnHidden() { }

    // ---------------------------------------------------------------- Ticking

    private void OnTick()
    {
        // Tick can finish a phase, which raises PhaseCompleted and Changed before the view is
        // refreshed below.
        _engine.Tick();
        _vm.RefreshTimes();
        UpdateActivity();
        // Mitternacht: die Sitzung zählt für den neuen Tag – der Balken im Widget darf nicht beim alten Datum hängen bleiben.
        var today = _engine.Today;
        // Example: the last tick ran at 23:59 on day D. After 00:00 Today is D+1, so the stats are
        // recomputed once and _lastDay moves to D+1.
        if (today != _lastDay)
        {
            _lastDay = today;
            _vm.UpdateStats();
        }
    }

    private void UpdateTickRate()
    {
        var s = _engine.Session;
        // The timer ticks every 250 ms only while a phase counts down or a confirmation prompt
        // pulses; paused or idle sessions tick once a minute, enough to notice the date rolling
        // over at midnight.
        var interval = TimeSpan.FromMilliseconds(s?.State == TimerState.Running || s?.AwaitingConfirmation == true ? 250 : 60_000);
        if (_tick.Interval != interval) _tick.Interval = interval;
        // The timer is started from the first InitializeAsync call, and after that this call only
        // changes the interval.
        if (!_tick.IsEnabled) _tick.Start();
    }

    /// <summary>
    /// SystemEvents raises this event on its own thread, so the tick is posted to the application
    /// dispatcher. If there is no application, the resume is ignored.
    /// </summary>
    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Nach Standby: Wanduhr-Rest neu rechnen (läuft er abgelaufen, endet die Phase).
        if (e.Mode == PowerModes.Resume)
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(OnTick);
    }

    /// <summary>
    /// Ignored during Restore. Otherwise each engine change is saved right away, so a crash loses
    /// at most the current tick.
    /// </summary>
    private void OnChanged()
    {
        if (_restoring) return;
        Persist();
        UpdateTickRate();
        UpdateActivity();
        SendMessage();
    }

    private void UpdateActivity()
    {
        // Returns until InitializeAsync has built the view model.
        if (_vm is null) return;

        var activities = _ctx.LiveActivities;
        var s = _engine.Session;
        // With no session, the pulse is turned off and the activity is removed instead of being
        // left showing stale values.
        if (s is null)
        {
            _activity.Pulse = false;
            if (activities.Get(_activity.Id) is not null)
                activities.Remove(_activity.Id);
            return;
        }

        _activity.Accent = PomodoroViewModel.ColorOf(s.Phase);
        // A pending confirmation shows a "… starten?" prompt. Otherwise the task name is shown, or
        // the phase label when there is no task name.
        _activity.Label = s.AwaitingConfirmation ? $"{PomodoroViewModel.LabelOf(s.Phase)} starten?" : s.TaskName ?? PomodoroViewModel.LabelOf(s.Phase);
        _activity.Value = s.AwaitingConfirmation ? null : PomodoroViewModel.FormatCountdown(_engine.Remaining);
        _activity.Progress = _engine.RemainingFraction;
        _activity.Dots = s.Profile.RoundsUntilLongBreak;
        // Example: round 2 of a running focus with RemainingFraction 0.25 gives 1 + 0.75 = 1.75
        // dots. A pending focus in round 3 gives 2, and a break in round 2 gives 2.
        _activity.DotsFilled = s.Phase == PomodoroPhase.Focus && !s.AwaitingConfirmation
            ? s.Round - 1 + (1.0 - _engine.RemainingFraction)
            // A focus awaiting confirmation has not begun: the round already advanced after the break.
            : s.Phase == PomodoroPhase.Focus ? s.Round - 1 : s.Round;
        // Glyph priority is paused first, then focus, then any break.
        _activity.Glyph = s.State == TimerState.Paused ? "\uE769" : s.Phase == PomodoroPhase.Focus ? FocusGlyph : "\uE706";
        _activity.Pulse = s.AwaitingConfirmation;
        // Registered only on first use; later updates go through the shared instance.
        if (activities.Get(_activity.Id) is null)
            activities.Set(_activity);
    }

    private void SendMessage()
    {
        var s = _engine.Session;
        // Any phase other than Focus and ShortBreak is reported as LongBreak; no session means
        // None.
        var phase = s is null ? FocusPhase.None
            : s.Phase switch
            {
                PomodoroPhase.Focus => FocusPhase.Focus,
                PomodoroPhase.ShortBreak => FocusPhase.ShortBreak,
                _ => FocusPhase.LongBreak,
            };
        // The running flag is false for paused sessions and when there is no session.
        WeakReferenceMessenger.Default.Send(new PomodoroPhaseMessage(phase, s?.State == TimerState.Running));
    }

    /// <summary>
    /// Called by the engine at the end of a phase; done is the phase that finished and next is the
    /// phase that follows it.
    /// </summary>
    private void OnPhaseCompleted(PomodoroPhase done, PomodoroPhase next, bool autoStarted)
    {
        // Assumes the engine still has a session while it raises the event.
        var s = _engine.Session!;
        // Rounded to whole minutes, so a phase duration of 4.6 minutes appears as 5 in the title.
        var minutes = (int)Math.Round(s.PhaseDuration.TotalMinutes);
        var title = done == PomodoroPhase.Focus
            ? $"Fokus geschafft – {minutes} Minuten {(next == PomodoroPhase.LongBreak ? "lange Pause" : "Pause")}"
            : $"Pause vorbei – Runde {s.Round} von {s.Profile.RoundsUntilLongBreak}";
        var tips = PomodoroViewModel.BreakTips(next);
        // Before a focus phase the text depends on whether it already started; before a break a
        // random tip for that break is shown.
        var msg = next == PomodoroPhase.Focus
            ? autoStarted ? "Der nächste Fokusblock läuft." : "Bereit für den nächsten Fokusblock?"
            : tips[Random.Shared.Next(tips.Length)];

        // Notifications that need confirmation are sticky and offer Skip and Start; auto-started
        // phases disappear after the duration and have no actions.
        _ctx.Notifications.Show(new NotchNotification
        {
            Title = title,
            Message = msg,
            Glyph = next == PomodoroPhase.Focus ? FocusGlyph : "\uE706",
            Accent = PomodoroViewModel.ColorOf(next),
            Sound = _ctx.Settings.Get("gong", true) ? NotificationSound.Info : NotificationSound.None,
            Sticky = !autoStarted,
            Duration = TimeSpan.FromSeconds(8),
            ModuleId = Id,
            Actions = autoStarted
                ? []
                :
                [
                    new NotchAction("Überspringen", () => _engine.Skip(), false),
                    new NotchAction($"{PomodoroViewModel.LabelOf(next)} starten", () => _engine.ConfirmNext(), true),
                ],
        });

        // Echte Pause: Bildschirm sperren, wenn gewünscht – nur wenn die Pause auto-startet (bewusste Sitzung).
        if (next == PomodoroPhase.LongBreak && autoStarted && _ctx.Settings.Get("lockOnLongBreak", false))
            NativeMethods.LockWorkStation();

        // Refreshes the stats so the completed focus shows up in today's count and bars.
        _vm.UpdateStats();
    }

    // ---------------------------------------------------------------- Persistenz

    private void Persist() =>
        _ctx.Settings.SaveData("state", new PomodoroState(_engine.Session, [.. _engine.Records]));

    /// <summary>
    /// Order: the module's own "state" data, then the legacy timer file, then nothing. A null state
    /// hands null session and records to the engine. A read error is logged and leaves the engine
    /// as it was.
    /// </summary>
    private void Restore()
    {
        _restoring = true;
        try
        {
            // Eigenes Modul-Datenfach; fehlt es, wird die Altdatei des Timer-Moduls übernommen.
            var state = _ctx.Settings.LoadData<PomodoroState>("state") ?? MigrateFromTimerModule();
            _engine.Restore(state?.Session, state?.Records);
        }
        catch (Exception ex) { _ctx.Logger.Warn("Pomodoro-Daten nicht lesbar", ex); }
        finally { _restoring = false; }
    }

    /// <summary>
    /// Einmalige Übernahme der letzten Tage aus der alten kombinierten Zeiten-Datei – sobald das Pomodoro-Modul schreibt,
    /// ist sie überholt.
    /// </summary>
    private PomodoroState? MigrateFromTimerModule()
    {
        // The legacy file is only read here; it is never written or deleted, and once "state"
        // exists it is no longer consulted.
        var file = Path.Combine(AppPaths.DataDir, "timer-stopwatch.pomodoro.json");
        if (!File.Exists(file)) return null;
        try
        {
            // Uses the shared settings JSON options, so PomodoroState has the same shape as in the
            // module's own data.
            var state = JsonSerializer.Deserialize<PomodoroState>(File.ReadAllText(file), SettingsService.Json);
            _ctx.Logger.Info("Pomodoro-Statistik aus dem Timer-Modul übernommen");
            return state;
        }
        catch (Exception ex)
        {
            // Returns null so that start-up carries on without history instead of failing.
            _ctx.Logger.Warn("Alte Pomodoro-Daten nicht übernehmbar", ex);
            return null;
        }
    }
}
