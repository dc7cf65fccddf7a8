/*
 * Connects the Pomodoro engine and the module settings to the panel. The display properties are
 * only written by RefreshTimes and UpdateStats, which run at construction and on every engine
 * Changed event; a profile change also re-runs RefreshTimes. The profile index and the auto-start
 * switches are saved to settings whenever they change, and CurrentProfile builds the profile a new
 * session starts with. The commands pass straight through to the engine.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WinNotch.Core;
using WinNotch.Modules.Pomodoro.Model;

namespace WinNotch.Modules.Pomodoro;

/// <summary>
/// View-Model des Pomodoro-Panels, der Kachel und des Mini-Widgets.
/// </summary>
public sealed partial class PomodoroViewModel : ObservableObject
{
    /// <summary>
    /// German culture for weekday abbreviations and full dates in the bars.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    private readonly PomodoroEngine _engine;
    private readonly IModuleSettings _settings;

    [ObservableProperty] private string? _taskName;
    [ObservableProperty] private int _profileIndex;
    [ObservableProperty] private bool _autoBreaks;
    [ObservableProperty] private bool _autoFocus;

    // Zeiten, von RefreshTimes gesetzt.
    [ObservableProperty] private string _countdown = "";
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _phaseLabel = "";
    [ObservableProperty] private string _roundText = "";
    [ObservableProperty] private Color _phaseColor;
    [ObservableProperty] private string _toggleLabel = "";
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _isAwaiting;

    // Statistik, von UpdateStats gesetzt.
    [ObservableProperty] private string _goalText = "";
    [ObservableProperty] private double _goalProgress;
    [ObservableProperty] private string _focusTimeText = "";
    [ObservableProperty] private string _streakText = "";
    [ObservableProperty] private IReadOnlyList<DayBar> _days = [];

    public PomodoroViewModel(PomodoroEngine engine, IModuleSettings settings)
    {
        _engine = engine;
        _settings = settings;
        // 0–2 are the presets, 3 the custom profile.
        _profileIndex = Math.Clamp(settings.Get("profile", 0), 0, 3);
        // The fields are set directly, so the On…Changed hooks do not run and nothing is written
        // back to settings during construction.
        _autoBreaks = settings.Get("autoBreaks", true);
        _autoFocus = settings.Get("autoFocus", false);
        _taskName = engine.Session?.TaskName;

        // Every engine change recomputes both the times and the statistics.
        _engine.Changed += () => { RefreshTimes(); UpdateStats(); };
        RefreshTimes();
        UpdateStats();
    }

    /// <summary>
    /// Das gewählte Profil; das eigene wird bei jedem Lesen aus den Einstellungen gebaut. Die
    /// Schalter für den automatischen Start gelten für jedes Profil.
    /// </summary>
    public PomodoroProfile CurrentProfile
    {
        get
        {
            // Any index other than 0–2 builds the custom profile. Missing keys default to 30/5/20
            // minutes, 4 rounds and a goal of 8.
            var profile = ProfileIndex switch
            {
                0 => PomodoroProfile.Classic,
                1 => PomodoroProfile.Long,
                2 => PomodoroProfile.Short,
                _ => new PomodoroProfile("Eigenes",
                    TimeSpan.FromMinutes(_settings.Get("customFocus", 30)),
                    TimeSpan.FromMinutes(_settings.Get("customShort", 5)),
                    TimeSpan.FromMinutes(_settings.Get("customLong", 20)),
                    _settings.Get("customRounds", 4),
                    _settings.Get("dailyGoal", 8),
                    AutoStartBreaks: true, AutoStartFocus: false),
            };
            // The with-copy replaces the profile's own auto-start flags, including the custom
            // profile's true/false, with the current switches.
            return profile with { AutoStartBreaks = AutoBreaks, AutoStartFocus = AutoFocus };
        }
    }

    // Renaming only reaches a running session; otherwise the name waits for the next start.
    partial void OnTaskNameChanged(string? value) => _engine.RenameTask(value);

    partial void OnProfileIndexChanged(int value)
    {
        // The profile is saved to settings and the idle preview is updated; a running session
        // keeps the profile it started with.
        _settings.Set("profile", value);
        RefreshTimes();
    }

    partial void OnAutoBreaksChanged(bool value) => _settings.Set("autoBreaks", value);
    partial void OnAutoFocusChanged(bool value) => _settings.Set("autoFocus", value);

    // ---------------------------------------------------------------- Befehle

    [RelayCommand]
    private void Toggle()
    {
        // An active session goes to the engine's Toggle. Otherwise a new session starts with the
        // current profile and task name.
        if (_engine.IsActive) _engine.Toggle();
        else _engine.Start(CurrentProfile, TaskName);
    }

    [RelayCommand] private void Skip() => _engine.Skip();
    [RelayCommand] private void ConfirmNext() => _engine.ConfirmNext();
    [RelayCommand] private void Extend() => _engine.Extend(TimeSpan.FromMinutes(5));
    [RelayCommand] private void Cancel() => _engine.Cancel();
    /// <summary>
    /// The command parameter arrives as a string; int.Parse throws on anything that is not a
    /// number.
    /// </summary>
    [RelayCommand] private void ChooseProfile(string index) => ProfileIndex = int.Parse(index);

    [RelayCommand]
    private void ExportCsv()
    {
        // The clipboard can be held by another process; the copy is then dropped.
        try { Clipboard.SetText(_engine.ExportCsv()); } catch { }
    }

    // ---------------------------------------------------------------- Anzeige

    public void RefreshTimes()
    {
        // With no session, the view previews the selected profile: its focus length, zero progress
        // and its round count.
        var s = _engine.Session;
        IsActive = s is not null;
        IsAwaiting = s?.AwaitingConfirmation == true;
        if (s is null)
        {
            var profile = CurrentProfile;
            Countdown = FormatCountdown(profile.Focus);
            Progress = 0;
            PhaseLabel = "Bereit";
            RoundText = $"{profile.RoundsUntilLongBreak} Runden bis zur langen Pause";
            PhaseColor = ColorOf(PomodoroPhase.Focus);
            ToggleLabel = "Fokus starten";
            return;
        }
        Countdown = FormatCountdown(_engine.Remaining);
        // Progress is the elapsed share, so RemainingFraction 0.25 shows 0.75.
        Progress = 1 - _engine.RemainingFraction;
        PhaseLabel = s.AwaitingConfirmation ? $"{LabelOf(s.Phase)} starten?" : LabelOf(s.Phase);
        RoundText = $"Runde {s.Round} von {s.Profile.RoundsUntilLongBreak}";
        PhaseColor = ColorOf(s.Phase);
        // A pending confirmation takes precedence. Otherwise Running shows "Pause" and any other
        // state "Weiter".
        ToggleLabel = s.AwaitingConfirmation ? $"{LabelOf(s.Phase)} starten"
            : s.State == TimerState.Running ? "Pause" : "Weiter";
    }

    public void UpdateStats()
    {
        // The daily goal comes from the "dailyGoal" setting, the same key the custom profile
        // reads.
        var goal = _settings.Get("dailyGoal", 8);
        var today = _engine.Today;
        var done = _engine.CompletedOn(today);
        GoalText = $"{done} von {goal}";
        // A goal of 0 or less gives 0 instead of dividing by zero, and overshoot is capped, so 10
        // of 8 shows 1.
        GoalProgress = goal <= 0 ? 0 : Math.Min(1, done / (double)goal);
        FocusTimeText = FormatDuration(_engine.FocusTimeOn(today));
        var streak = _engine.Streak(goal);
        // Singular only for exactly one day.
        StreakText = streak == 1 ? "1 Tag" : $"{streak} Tage";

        var days = _engine.LastDays(7);
        // Bars are scaled to the goal, or to the best day when it beat the goal.
        var max = Math.Max(goal, days.Max(d => d.Completed));
        // TrimEnd removes a trailing period from the abbreviated weekday name.
        Days = days.Select(d => new DayBar(
            d.Day.ToString("ddd", De).TrimEnd('.'),
            max <= 0 ? 0 : d.Completed / (double)max,
            d.Day == today,
            d.Completed,
            $"{d.Day.ToString("dddd, d. MMMM", De)}: {d.Completed} Pomodoros")).ToList();
    }

    /// <summary>
    /// Hours are truncated and seconds dropped: 90 minutes gives "1 h 30 min", 45 minutes "45 min".
    /// </summary>
    private static string FormatDuration(TimeSpan t)
        => t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes} min" : $"{t.Minutes} min";

    /// <summary>
    /// LongBreak, and any phase not listed, falls through to Blue.
    /// </summary>
    public static Color ColorOf(PomodoroPhase phase) => phase switch
    {
        PomodoroPhase.Focus => Palette.Accent,
        PomodoroPhase.ShortBreak => Palette.Teal,
        _ => Palette.Blue,
    };

    public static string LabelOf(PomodoroPhase phase) => phase switch
    {
        PomodoroPhase.Focus => "Fokus",
        PomodoroPhase.ShortBreak => "Kurze Pause",
        _ => "Lange Pause",
    };

    /// <summary>Wie der Timer: auf volle Sekunden aufgerundet, ab einer Stunde mit Stunden.</summary>
    public static string FormatCountdown(TimeSpan t)
    {
        // The 0.0005 s margin stops a tiny overshoot from rounding up a whole second: 59.0003 s
        // gives 59, but 59.2 s gives 60, shown as "01:00". Negative time shows as 0.
        var total = (long)Math.Ceiling(t.TotalSeconds - 0.0005);
        if (total < 0) total = 0;
        var s = TimeSpan.FromSeconds(total);
        // From one hour on the hours are unpadded, as in "1:05:09"; below that the format is
        // "mm:ss".
        return s.TotalHours >= 1 ? $"{(int)s.TotalHours}:{s.Minutes:00}:{s.Seconds:00}"
                                 : $"{s.Minutes:00}:{s.Seconds:00}";
    }

    /// <summary>Tipps für die Pause, die als nächste beginnt; vor dem Fokus keine.</summary>
    public static string[] BreakTips(PomodoroPhase next) => next switch
    {
        PomodoroPhase.ShortBreak =>
        [
            "Steh kurz auf und streck dich.",
            "Trink ein Glas Wasser.",
            "Schau 20 Sekunden lang in die Ferne.",
        ],
        PomodoroPhase.LongBreak =>
        [
            "Geh ein paar Schritte, am besten an der frischen Luft.",
            "Iss eine Kleinigkeit und trink etwas.",
            "Weg vom Bildschirm – die Pause gehört dir.",
        ],
        _ => [],
    };
}
