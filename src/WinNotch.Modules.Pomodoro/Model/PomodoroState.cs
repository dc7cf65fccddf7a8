/*
 * Declares the pomodoro phases and a value-equality record of one timed focus session.
 */
namespace WinNotch.Modules.Pomodoro.Model;

public enum PomodoroPhase { Focus, ShortBreak, LongBreak }

public sealed record PomodoroRecord(
    DateTimeOffset StartedUtc,
    TimeSpan FocusDuration,
    string? TaskName,
    bool Completed);
