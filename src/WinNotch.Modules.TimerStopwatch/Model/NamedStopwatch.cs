using System;
using System.Collections.Generic;

namespace WinNotch.Modules.TimerStopwatch.Model
{
    /// <summary>A named stopwatch with its recorded laps.</summary>
    public sealed record NamedStopwatch(
        Guid Id,
        string Name,
        TimeSpan AccumulatedBeforeStart,
        DateTimeOffset? StartedUtc,
        IReadOnlyList<StopwatchLap> Laps);

    /// <summary>A single lap recorded by a stopwatch.</summary>
    public sealed record StopwatchLap(
        int Number,
        TimeSpan LapTime,
        TimeSpan TotalTime);
}
