/*
 * Immutable record of a countdown timer's settings and run state; value equality and
 * with-expressions come from the record type.
 */
using System;
using WinNotch.Core;

namespace WinNotch.Modules.TimerStopwatch.Model
{
    /// <summary>A named or preset countdown timer.</summary>
    public sealed record CountdownTimer(
        Guid Id,
        string Name,
        TimeSpan Duration,
        DateTimeOffset? TargetUtc,
        TimeSpan RemainingWhenPaused,
        TimerState State,
        TimerEndAction EndAction,
        string? SoundId,
        bool Repeat)
    {
        /// <summary>
        /// Not a constructor parameter, so it stays null unless set by an initializer or
        /// with-expression.
        /// </summary>
        public string? Target { get; init; }

        /// <summary>
        /// Likewise null unless set by an initializer or with-expression.
        /// </summary>
        public DateTimeOffset? FinishedAtUtc { get; init; }
    }
}
