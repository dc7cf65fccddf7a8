/*
 * Holds one immutable set of Pomodoro phase lengths, round count, daily goal and auto-start flags,
 * offers three ready-made presets, and maps a phase to its configured length.
 */
namespace WinNotch.Modules.Pomodoro.Model;

/// <summary>
/// A named Pomodoro rhythm: phase durations, rounds and goals.
/// </summary>
public sealed record PomodoroProfile(
    string Name,
    TimeSpan Focus,
    TimeSpan ShortBreak,
    TimeSpan LongBreak,
    int RoundsUntilLongBreak,
    int DailyGoal,
    bool AutoStartBreaks,
    bool AutoStartFocus)
{
    /// <summary>
    /// Each preset is built once and the same instance is returned on every read; because the
    /// record is immutable, a variant comes from a with-expression instead.
    /// </summary>
    public static PomodoroProfile Classic { get; } = new(
        "Klassisch 25/5/15",
        Focus: TimeSpan.FromMinutes(25),
        ShortBreak: TimeSpan.FromMinutes(5),
        LongBreak: TimeSpan.FromMinutes(15),
        RoundsUntilLongBreak: 4,
        DailyGoal: 8,
        AutoStartBreaks: true,
        AutoStartFocus: false);

    public static PomodoroProfile Long { get; } = new(
        "Lang 50/10/30",
        Focus: TimeSpan.FromMinutes(50),
        ShortBreak: TimeSpan.FromMinutes(10),
        LongBreak: TimeSpan.FromMinutes(30),
        RoundsUntilLongBreak: 4,
        DailyGoal: 6,
        AutoStartBreaks: true,
        AutoStartFocus: false);

    public static PomodoroProfile Short { get; } = new(
        "Kurz 15/3/10",
        Focus: TimeSpan.FromMinutes(15),
        ShortBreak: TimeSpan.FromMinutes(3),
        LongBreak: TimeSpan.FromMinutes(10),
        RoundsUntilLongBreak: 4,
        DailyGoal: 10,
        AutoStartBreaks: true,
        AutoStartFocus: false);

    /// <summary>
    /// Anything other than Focus or ShortBreak, including LongBreak and any other enum value, falls
    /// to LongBreak; for example, Short.DurationOf(PomodoroPhase.LongBreak) yields 10 minutes.
    /// </summary>
    public TimeSpan DurationOf(PomodoroPhase phase) => phase switch
    {
        PomodoroPhase.Focus => Focus,
        PomodoroPhase.ShortBreak => ShortBreak,
        _ => LongBreak,
    };
}
