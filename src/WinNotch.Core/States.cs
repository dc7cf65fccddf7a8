namespace WinNotch.Core;

/// <summary>Zustand eines Countdowns oder einer Pomodoro-Sitzung (als Zahl gespeichert).</summary>
public enum TimerState { Ready, Running, Paused, Finished }

/// <summary>Pomodoro-Phase, die andere Module über <see cref="PomodoroPhaseMessage"/> erfahren.</summary>
public enum FocusPhase { None, Focus, ShortBreak, LongBreak }

/// <summary>Über den WeakReferenceMessenger verschickt, wenn die Pomodoro-Phase wechselt.</summary>
public sealed record PomodoroPhaseMessage(FocusPhase Phase, bool IsRunning);

/// <summary>Ton einer Meldung; Silent ist ein Alias von None.</summary>
public enum NotificationSound
{
    None,
    Info,
    Click,
    Alarm,
    Silent = None,
}
