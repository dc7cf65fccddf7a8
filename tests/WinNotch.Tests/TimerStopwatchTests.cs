/*
 * Tests the timer and stopwatch model against a fake clock whose wall time and timestamps advance
 * together only when a test calls Advance, so every remaining or elapsed value is exact.
 * DurationParser turns free German input into a duration and an optional name relative to a given
 * now. TimerEngine and StopwatchEngine are then driven through start, pause, tick, add, reset,
 * snapshot and restore to check limits and state transitions.
 */
using WinNotch.Core;
using WinNotch.Modules.TimerStopwatch.Model;
using Xunit;

namespace WinNotch.Tests;

/// <summary>Fake clock: wall time and monotonic timestamps move together, only by Advance.</summary>
internal sealed class TimerTestClock : TimeProvider
{
    public DateTimeOffset Now = new(2025, 1, 6, 14, 0, 0, TimeSpan.Zero);
    public override DateTimeOffset GetUtcNow() => Now;
    /// <summary>
    /// Timestamps are UTC ticks at TicksPerSecond, so timestamp differences equal wall-clock
    /// differences.
    /// </summary>
    public override long GetTimestamp() => Now.UtcTicks;
    public override long TimestampFrequency => TimeSpan.TicksPerSecond;
    public void Advance(double seconds) => Now += TimeSpan.FromSeconds(seconds);
}

public class DurationParserTests
{
    private static readonly DateTimeOffset At14 = new(2025, 1, 6, 14, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A bare number takes the next smaller unit after the one before it, or minutes when it stands
    /// alone: 90 is 90 min, 1h30 is 90 min and 5 min 30 is 330 s. Colon forms without a clock word
    /// read as m:ss, so Eier 13:25 is 805 s. 13:25 Uhr is a clock time reached tomorrow, 84300 s
    /// after 14:00, and um 14, equal to now, gives a full day. Leftover words become the
    /// capitalised name.
    /// </summary>
    [Theory]
    // Einheiten, nackte Zahlen nehmen die nächstkleinere Einheit
    [InlineData("25 min", 1500, null)]
    [InlineData("1,5h", 5400, null)]
    [InlineData("1h30", 5400, null)]
    [InlineData("1 h 13", 4380, null)]
    [InlineData("5 min 30", 330, null)]
    [InlineData("90", 5400, null)]
    [InlineData("3 Std", 10800, null)]
    [InlineData("Tee 3m 3s", 183, "Tee")]
    // Doppelpunkt-Formen
    [InlineData("1:25", 85, null)]
    [InlineData("1:25:30", 5130, null)]
    [InlineData("1:25:99", null, null)]
    [InlineData("1:75", null, null)]
    [InlineData("0:00", null, null)]
    // Uhrzeiten (jetzt 14:00)
    [InlineData("13:25 Uhr", 84300, "bis 13:25")]
    [InlineData("Eier 13:25", 805, "Eier")]
    [InlineData("um 14", 86400, "bis 14:00")]
    [InlineData("Treffen um bis 13", 82800, "Treffen um")]
    [InlineData("um 24", null, null)]
    [InlineData("bis 9.75", null, null)]
    // Namen und Grenzen
    [InlineData("10 milch", 600, "Milch")]
    [InlineData("2 Tage", 120, "Tage")]
    [InlineData("  - pizza ,  12m", 720, "Pizza")]
    [InlineData("49 h", null, null)]
    [InlineData("Pizza", null, null)]
    [InlineData("", null, null)]
    public void Parse(string input, int? seconds, string? name)
    {
        var r = DurationParser.Parse(input, At14);
        if (seconds is null) { Assert.Null(r); return; }
        Assert.NotNull(r);
        Assert.Equal(TimeSpan.FromSeconds(seconds.Value), r.Duration);
        Assert.Equal(name, r.Name);
    }

    [Fact]
    public void ClockTargetRoundsUpToFullSeconds() =>
        Assert.Equal(TimeSpan.FromHours(1), DurationParser.Parse("bis 15", At14.AddMilliseconds(400))!.Duration);
}

public class TimerEngineTests
{
    private readonly TimerTestClock _clock = new();
    private readonly TimerEngine _engine;

    /// <summary>
    /// xUnit constructs the class anew for each test, so every test gets a fresh clock and engine.
    /// </summary>
    public TimerEngineTests() => _engine = new TimerEngine(_clock);

    private CountdownTimer Start(double seconds, TimerEndAction action = TimerEndAction.SoundAndMessage) =>
        _engine.Start("", TimeSpan.FromSeconds(seconds), action)!;

    [Fact]
    public void StartRefusesZeroAndSixthActiveButNotAfterFinished()
    {
        Assert.Null(_engine.Start("x", TimeSpan.Zero));
        // Five running timers fill the limit. A sixth is refused until a tick past their target
        // moves them to Finished, which no longer counts as active.
        for (var i = 0; i < 5; i++) Start(60);
        Assert.Null(_engine.Start("x", TimeSpan.FromMinutes(1)));

        _clock.Advance(60);
        _engine.Tick();
        Assert.Equal(0, _engine.ActiveCount);
        Assert.NotNull(_engine.Start("x", TimeSpan.FromMinutes(1)));
    }

    [Fact]
    public void PauseAndResumeKeepTheRest()
    {
        var t = Start(600);
        _clock.Advance(180);
        _engine.Pause(t.Id);
        // The timer is paused with 420 s left, and the hour that passes is not counted; 120 s
        // after resuming, 300 s remain.
        _clock.Advance(3600);
        Assert.Equal(TimeSpan.FromSeconds(420), _engine.Remaining(_engine.Get(t.Id)!));
        _engine.Resume(t.Id);
        _clock.Advance(120);
        Assert.Equal(TimeSpan.FromSeconds(300), _engine.Remaining(_engine.Get(t.Id)!));
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(5, false)]
    [InlineData(6, true)]
    public void TickFinishesAtTargetAndFlagsOverdueAboveFiveSeconds(double late, bool overdue)
    {
        var t = Start(10);
        (CountdownTimer Timer, bool Overdue, TimerState Listed)? seen = null;
        // The handler reads the listed state inside the event, which shows the engine has marked
        // the timer Finished before raising it.
        _engine.Finished += (ft, o) => seen = (ft, o, _engine.Get(ft.Id)!.State);
        _clock.Advance(10 + late);
        _engine.Tick();

        Assert.NotNull(seen);
        Assert.Equal(overdue, seen.Value.Overdue);
        Assert.Equal(TimerState.Finished, seen.Value.Listed);
        // FinishedAtUtc is the target time, not the later tick time.
        Assert.Equal(t.TargetUtc, seen.Value.Timer.FinishedAtUtc);
    }

    [Fact]
    public void RepeatRealignsWithoutCatchingUp()
    {
        var t = Start(10, TimerEndAction.Repeat);
        var finished = 0;
        _engine.Finished += (_, _) => finished++;
        _clock.Advance(45);
        _engine.Tick();

        var now = _engine.Get(t.Id)!;
        Assert.Equal(1, finished);
        Assert.Equal(TimerState.Running, now.State);
        // A 10 s repeat ticked 45 s later raises one Finished event, not four. The next target is
        // the 50 s boundary, leaving 5 s.
        Assert.Equal(TimeSpan.FromSeconds(5), _engine.Remaining(now));
    }

    [Fact]
    public void AddWhenRunningFinishedAndPaused()
    {
        var running = Start(600);
        _engine.Add(running.Id, TimeSpan.FromMinutes(1));
        Assert.Equal(TimeSpan.FromMinutes(11), _engine.Remaining(_engine.Get(running.Id)!));

        var done = Start(10);
        _clock.Advance(10);
        _engine.Tick();
        // Shortening a finished timer keeps it finished, while extending it restarts it with
        // exactly the added minute and clears FinishedAtUtc.
        _engine.Add(done.Id, TimeSpan.FromMinutes(-1));
        Assert.Equal(TimerState.Finished, _engine.Get(done.Id)!.State);
        _engine.Add(done.Id, TimeSpan.FromMinutes(1));
        var again = _engine.Get(done.Id)!;
        Assert.Equal(TimerState.Running, again.State);
        Assert.Equal(TimeSpan.FromMinutes(1), _engine.Remaining(again));
        Assert.Null(again.FinishedAtUtc);

        var paused = Start(600);
        _engine.Pause(paused.Id);
        _engine.Add(paused.Id, TimeSpan.FromMinutes(2));
        Assert.Equal(TimeSpan.FromMinutes(12), _engine.Remaining(_engine.Get(paused.Id)!));

        // Um mehr als die Restzeit verkürzt: bleibt unverändert statt negativ.
        var almost = Start(30);
        _engine.Pause(almost.Id);
        _engine.Add(almost.Id, TimeSpan.FromMinutes(-1));
        Assert.Equal(TimeSpan.FromSeconds(30), _engine.Remaining(_engine.Get(almost.Id)!));
    }

    [Fact]
    public void ResetRestoresDurationAndUnchangedUpdateIsSilent()
    {
        var t = Start(600);
        _clock.Advance(100);
        _engine.Reset(t.Id);
        var reset = _engine.Get(t.Id)!;
        Assert.Equal(TimerState.Ready, reset.State);
        // Reset brings back the full 10 minutes and the Ready state, discarding the 100 s already
        // run.
        Assert.Equal(TimeSpan.FromMinutes(10), _engine.Remaining(reset));

        var changes = 0;
        _engine.Changed += () => changes++;
        _engine.Pause(t.Id);
        _engine.Reset(t.Id);
        // Pause and Reset on a timer that is already Ready change nothing, so Changed is not
        // raised.
        Assert.Equal(0, changes);
    }

    [Fact]
    public void RestoreDropsFinishedAndCapsAtFive()
    {
        var stored = Enumerable.Range(0, 7).Select(i => new CountdownTimer(
            Guid.NewGuid(), $"T{i}", TimeSpan.FromMinutes(1), null, TimeSpan.FromMinutes(1),
            i == 0 ? TimerState.Finished : TimerState.Paused, TimerEndAction.SoundAndMessage, null, false));
        // Of the seven stored, T0 is dropped as finished, T1 to T5 fill the five slots and T6 is
        // left out.
        _engine.Restore(stored);

        Assert.Equal(new[] { "T1", "T2", "T3", "T4", "T5" }, _engine.Timers.Select(t => t.Name));
    }

    [Theory]
    [InlineData(90, "1:30 min")]
    [InlineData(300, "5 min")]
    [InlineData(3660, "1 h 01 min")]
    [InlineData(45, "45 s")]
    public void DefaultName(int seconds, string expected) =>
        Assert.Equal(expected, TimerEngine.DefaultName(TimeSpan.FromSeconds(seconds)));

    [Fact]
    public void RemainingFractionClampsEvenForNonPositiveDuration()
    {
        var t = Start(60);
        _engine.Add(t.Id, TimeSpan.FromMinutes(-2));
        // Taking 2 min off a 60 s timer must report a fraction of 0.
        Assert.Equal(0, _engine.RemainingFraction(_engine.Get(t.Id)!));

        // A copy with 5 min left of a 30 s duration reports 1, not 10.
        var ahead = t with { Duration = TimeSpan.FromSeconds(30), TargetUtc = _clock.Now.AddMinutes(5) };
        Assert.Equal(1, _engine.RemainingFraction(ahead));
    }

    [Fact]
    public void SoonestPrefersRunningTimers()
    {
        var paused = Start(30);
        _engine.Pause(paused.Id);
        var running = Start(600);
        // The running timer wins although the paused one has less time left. Once no timer is
        // running, the paused one is chosen.
        Assert.Equal(running.Id, _engine.Soonest!.Id);

        _engine.Remove(running.Id);
        Assert.Equal(paused.Id, _engine.Soonest!.Id);
    }
}

public class StopwatchEngineTests
{
    private readonly TimerTestClock _clock = new();
    private readonly StopwatchEngine _engine;

    public StopwatchEngineTests() => _engine = new StopwatchEngine(_clock);

    [Fact]
    public void AtMostThreeAndLowestFreeName()
    {
        // Three stopwatches is the cap, so the fourth Add returns null. After the second is
        // removed, the new one takes the lowest free number, 2.
        _engine.Add();
        var second = _engine.Add()!;
        _engine.Add();
        Assert.Null(_engine.Add());

        _engine.Remove(second.Id);
        Assert.Equal("Stoppuhr 2", _engine.Add()!.Name);
    }

    [Fact]
    public void LapsToggleResetAndCsv()
    {
        var sw = _engine.Add()!;
        // Laps are refused while the stopwatch is stopped.
        Assert.Null(_engine.Lap(sw.Id));

        _engine.Toggle(sw.Id);
        _clock.Advance(10);
        _engine.Lap(sw.Id);
        _clock.Advance(15);
        var lap = _engine.Lap(sw.Id)!;
        // The second lap covers 15 s of a 25 s total.
        Assert.Equal((2, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(25)), (lap.Number, lap.LapTime, lap.TotalTime));

        _engine.Toggle(sw.Id);
        // Time after the stopping Toggle is not counted.
        _clock.Advance(100);
        Assert.False(_engine.IsRunning(sw.Id));
        Assert.Equal(TimeSpan.FromSeconds(25), _engine.Elapsed(sw.Id));
        // CSV rows are number;lap;total with hh:mm:ss times, separated by newlines.
        Assert.Contains("\n2;00:00:15;00:00:25\n", StopwatchEngine.ToCsv(_engine.Get(sw.Id)!));

        _engine.Reset(sw.Id);
        Assert.Equal(TimeSpan.Zero, _engine.Elapsed(sw.Id));
        Assert.Empty(_engine.Get(sw.Id)!.Laps);
    }

    [Fact]
    public void SnapshotRestoreResumesAndCountsDowntime()
    {
        var sw = _engine.Add()!;
        _engine.Start(sw.Id);
        _clock.Advance(10);
        var snapshot = _engine.Snapshot();

        _clock.Advance(60);
        var restored = new StopwatchEngine(_clock);
        // The stopwatch is restored running 60 s after the 10 s snapshot and read 5 s later, so
        // the downtime counts and the total is 75 s.
        restored.Restore(snapshot);
        Assert.True(restored.IsRunning(sw.Id));
        _clock.Advance(5);
        Assert.Equal(TimeSpan.FromSeconds(75), restored.Elapsed(sw.Id));
    }

    [Fact]
    public void RestoreKeepsFutureStartPausedFillsNullLapsAndCapsAtThree()
    {
        var future = new NamedStopwatch(Guid.NewGuid(), "A", TimeSpan.FromSeconds(30), _clock.Now.AddHours(1), null!);
        var others = Enumerable.Range(0, 3).Select(i =>
            new NamedStopwatch(Guid.NewGuid(), $"B{i}", TimeSpan.Zero, null, []));
        // The future-started A stays paused at its 30 s and its null laps become empty, while only
        // three of the four entries are kept.
        _engine.Restore(others.Prepend(future));

        Assert.Equal(3, _engine.Stopwatches.Count);
        Assert.False(_engine.IsRunning(future.Id));
        Assert.Equal(TimeSpan.FromSeconds(30), _engine.Elapsed(future.Id));
        Assert.Empty(_engine.Get(future.Id)!.Laps);
    }

    /// <summary>
    /// Without hours, 59.98 s shows as minutes and seconds with two decimals, while an hour or more
    /// shows hours even when they are not requested.
    /// </summary>
    [Theory]
    [InlineData(3_725_400L, false, 1, "01:02:05,4")]
    [InlineData(59_980L, false, 2, "00:59,98")]
    [InlineData(65_000L, true, 0, "00:01:05")]
    [InlineData(3_600_000L, false, 0, "01:00:00")]
    public void Format(long ms, bool hours, int decimals, string expected) =>
        Assert.Equal(expected, StopwatchEngine.Format(TimeSpan.FromMilliseconds(ms), hours, decimals));
}
