using WinNotch.Core;

namespace WinNotch.Modules.Pomodoro.Model;

/// <summary>
/// State of one Pomodoro run. A running phase knows its absolute end
/// (<see cref="PhaseTargetUtc"/>); a paused one instead knows its frozen
/// remaining time.
/// </summary>
public sealed record PomodoroSession(
    Guid Id,
    string TaskName,
    PomodoroProfile Profile,
    PomodoroPhase Phase,
    int Round,
    DateTimeOffset? PhaseTargetUtc,
    TimeSpan RemainingWhenPaused,
    TimerState State)
{
    /// <summary>The length of the current phase.</summary>
    public TimeSpan PhaseDuration { get; init; }

    /// <summary>
    /// A finished phase waits here until someone confirms it.
    /// </summary>
    public bool AwaitingConfirmation { get; init; }

    /// <summary>When the current phase began.</summary>
    public DateTimeOffset PhaseStartedUtc { get; init; }
}
