/*
 * Checks PomodoroEngine against FakeTime, a TimeProvider whose clock moves only when a test sets
 * Now or calls Advance and whose local zone defaults to UTC. Start opens a focus phase with a
 * target time. Tick moves to the next phase once that target is reached, and Toggle pauses,
 * resumes or confirms a waiting phase. Focus time that actually ran becomes PomodoroRecord
 * entries. Restore loads a session and records, and the records feed the per-day counts, streaks
 * and CSV export. Calendar days follow the provider's local zone.
 */
using WinNotch.Core;
using WinNotch.Modules.Pomodoro.Model;
using Xunit;

namespace WinNotch.Tests;

public class PomodoroTests
{
    private sealed class FakeTime(DateTimeOffset now, TimeZoneInfo? zone = null) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
        public override TimeZoneInfo LocalTimeZone => zone ?? TimeZoneInfo.Utc;
        public void Advance(double minutes) => Now += TimeSpan.FromMinutes(minutes);
    }

    private static readonly DateTimeOffset T0 = new(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// A fixed one-hour offset without daylight saving, used where the local day differs from the
    /// UTC day.
    /// </summary>
    private static readonly TimeZoneInfo Plus1 = TimeZoneInfo.CreateCustomTimeZone("UTC+1", TimeSpan.FromHours(1), "UTC+1", "UTC+1");
    private static readonly PomodoroProfile Classic = PomodoroProfile.Classic;
    /// <summary>
    /// Manual stops after each phase and waits for confirmation instead of starting the next one.
    /// </summary>
    private static readonly PomodoroProfile Manual = Classic with { AutoStartBreaks = false, AutoStartFocus = false };

    /// <summary>
    /// A 25-minute focus record with no task, completed unless told otherwise.
    /// </summary>
    private static PomodoroRecord Done(DateTimeOffset at, bool completed = true) => new(at, TimeSpan.FromMinutes(25), null, completed);

    [Theory]
    [InlineData("  Bericht  ", "Bericht")]
    [InlineData("   ", null)]
    public void Start_RunsFirstFocusWithTrimmedTask(string? task, string? expected)
    {
        var time = new FakeTime(T0);
        var engine = new PomodoroEngine(time);
        var changed = 0;
        engine.Changed += () => changed++;

        // A task of only spaces trims to nothing and is kept as null, while other tasks lose their
        // surrounding spaces.
        engine.Start(Classic, task);

        var s = engine.Session!;
        Assert.Equal((expected, PomodoroPhase.Focus, 1, TimerState.Running), (s.TaskName, s.Phase, s.Round, s.State));
        Assert.Equal(T0.AddMinutes(25), s.PhaseTargetUtc);
        Assert.Equal(1, changed);
        // Remaining never goes negative: 30 minutes into a 25-minute phase, even without a Tick,
        // it is zero.
        time.Advance(30);
        Assert.Equal(TimeSpan.Zero, engine.Remaining);
    }

    [Fact]
    public void PauseFreezesAndResumeContinuesFromTheRest()
    {
        var time = new FakeTime(T0);
        var engine = new PomodoroEngine(time);
        engine.Start(Classic, null);
        time.Advance(10);
        // The phase is paused after 10 of 25 minutes, so 15 remain, and the hour spent paused
        // takes nothing off.
        engine.Toggle();
        time.Advance(60);
        Assert.Equal((TimerState.Paused, TimeSpan.FromMinutes(15)), (engine.Session!.State, engine.Remaining));

        engine.Toggle();
        // Resuming sets a new target 15 minutes from the resume time rather than keeping the old
        // one.
        Assert.Equal(time.Now.AddMinutes(15), engine.Session!.PhaseTargetUtc);
        time.Advance(5);
        Assert.Equal(TimeSpan.FromMinutes(10), engine.Remaining);
    }

    [Fact]
    public void Extend_GrowsRunningAndPausedPhases()
    {
        var time = new FakeTime(T0);
        var engine = new PomodoroEngine(time);
        engine.Start(Classic, null);
        time.Advance(20);
        // Extending by 10 minutes, 20 minutes in, moves the remaining time from 5 to 15 and the
        // phase duration from 25 to 35. Once paused, another 10 adds to both again.
        engine.Extend(TimeSpan.FromMinutes(10));
        Assert.Equal((TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(35)), (engine.Remaining, engine.Session!.PhaseDuration));

        engine.Pause();
        engine.Extend(TimeSpan.FromMinutes(10));
        Assert.Equal((TimeSpan.FromMinutes(25), TimeSpan.FromMinutes(45)), (engine.Remaining, engine.Session!.PhaseDuration));
    }

    [Fact]
    public void Tick_CyclesFocusShortBreakFocusLongBreak()
    {
        var time = new FakeTime(T0);
        var engine = new PomodoroEngine(time);
        var events = new List<(PomodoroPhase, PomodoroPhase, bool)>();
        engine.PhaseCompleted += (done, next, auto) => events.Add((done, next, auto));
        // With a long break after every second round, the order is focus 1, short break, focus 2,
        // long break, then focus round 1 again.
        engine.Start(Classic with { RoundsUntilLongBreak = 2, AutoStartFocus = true }, null);

        var seen = new List<(PomodoroPhase, int)>();
        foreach (var minutes in new[] { 25, 5, 25, 15 })
        {
            time.Advance(minutes - 1);
            engine.Tick(); // not due yet
            // Each phase is ticked one minute early, which must not advance it, and then exactly
            // at its end.
            time.Advance(1);
            engine.Tick();
            seen.Add((engine.Session!.Phase, engine.Session.Round));
        }

        Assert.Equal([(PomodoroPhase.ShortBreak, 1), (PomodoroPhase.Focus, 2), (PomodoroPhase.LongBreak, 2), (PomodoroPhase.Focus, 1)], seen);
        Assert.Equal((PomodoroPhase.LongBreak, PomodoroPhase.Focus, true), events[^1]);
        Assert.Equal(4, events.Count);
        // Two focus phases finished today, so the count is 2.
        Assert.Equal(2, engine.CompletedOn(engine.Today));
    }

    [Fact]
    public void WithoutAutoStart_NextPhaseWaitsUntilConfirmed()
    {
        var time = new FakeTime(T0);
        var engine = new PomodoroEngine(time);
        var events = new List<(PomodoroPhase, PomodoroPhase, bool)>();
        engine.PhaseCompleted += (done, next, auto) => events.Add((done, next, auto));
        engine.Start(Manual, null);
        time.Advance(25);
        engine.Tick();

        var s = engine.Session!;
        Assert.Equal([(PomodoroPhase.Focus, PomodoroPhase.ShortBreak, false)], events);
        // Without auto-start the event reports false, and the break waits paused with no target
        // until it is confirmed.
        Assert.Equal((TimerState.Paused, (DateTimeOffset?)null, true), (s.State, s.PhaseTargetUtc, s.AwaitingConfirmation));
        engine.Extend(TimeSpan.FromMinutes(10));
        // While awaiting confirmation, Extend leaves the 5 minutes of the break unchanged.
        Assert.Equal(TimeSpan.FromMinutes(5), engine.Remaining);

        time.Advance(3);
        engine.Toggle(); // confirms
        s = engine.Session!;
        Assert.Equal((TimerState.Running, false, time.Now), (s.State, s.AwaitingConfirmation, s.PhaseStartedUtc));
        // The break starts at the moment of confirmation, so the 3 minutes spent waiting are not
        // taken from it.
        Assert.Equal(time.Now.AddMinutes(5), s.PhaseTargetUtc);
    }

    [Fact]
    public void SkipAndCancel_RecordOnlyFocusThatRan()
    {
        var time = new FakeTime(T0);
        var engine = new PomodoroEngine(time);
        engine.Start(Classic, "A");
        time.Advance(25);
        engine.Tick();
        time.Advance(2);
        // Cancelling during the break adds nothing, because Tick already recorded the focus before
        // it.
        engine.Cancel(); // in the break
        Assert.Null(engine.Session);
        Assert.Single(engine.Records);

        engine.Start(Classic, "B");
        time.Advance(10);
        engine.Cancel();
        // A cancelled focus is recorded with the 10 minutes it ran and Completed false.
        Assert.Equal(("B", TimeSpan.FromMinutes(10), false), (engine.Records[1].TaskName, engine.Records[1].FocusDuration, engine.Records[1].Completed));

        engine.Start(Manual, null);
        time.Advance(25);
        engine.Tick();
        // Skipping the awaiting break moves to focus round 2, which also waits. Cancelling it
        // records nothing because it never ran, so the count stays at 3.
        engine.Skip(); // the awaiting break
        Assert.Equal((PomodoroPhase.Focus, 2, true), (engine.Session!.Phase, engine.Session.Round, engine.Session.AwaitingConfirmation));
        engine.Cancel(); // the awaiting focus
        Assert.Equal(3, engine.Records.Count);
    }

    [Theory]
    [InlineData(22.5, 22.5, true)]
    [InlineData(22.0, 22.0, false)]
    [InlineData(30.0, 25.0, true)]
    [InlineData(0.0, 0.0, false)]
    public void Skip_CountsFocusFromNinetyPercent(double worked, double recorded, bool completed)
    {
        // Focus counts as completed from 90 percent of 25 minutes, which is 22.5. So 22.5 minutes
        // is completed and 22 is not. Time past the target is capped at 25, and a skip at zero
        // minutes records nothing.
        var time = new FakeTime(T0);
        var engine = new PomodoroEngine(time);
        engine.Start(Classic, null);
        time.Advance(worked);
        engine.Skip();

        Assert.Equal(PomodoroPhase.ShortBreak, engine.Session!.Phase);
        if (recorded == 0)
        {
            Assert.Empty(engine.Records);
            return;
        }
        var r = Assert.Single(engine.Records);
        Assert.Equal((TimeSpan.FromMinutes(recorded), completed, T0), (r.FocusDuration, r.Completed, r.StartedUtc));
    }

    [Fact]
    public void Records_AreTrimmedToNinetyDays()
    {
        var time = new FakeTime(T0);
        var engine = new PomodoroEngine(time);
        // Restore drops records older than 90 days, so the one 91 days back goes and the one 89
        // days back stays.
        engine.Restore(null, [Done(T0.AddDays(-91)), Done(T0.AddDays(-89))]);
        Assert.Equal(T0.AddDays(-89), Assert.Single(engine.Records).StartedUtc);

        // Two days later the 89-day record is 91 days old, so recording the new focus trims it and
        // only the new one is left.
        time.Now = T0.AddDays(2);
        engine.Start(Classic, null);
        time.Advance(25);
        engine.Tick();
        Assert.Equal(time.Now.AddMinutes(-25), Assert.Single(engine.Records).StartedUtc);

        // Restoring with nulls clears both the session and the records.
        engine.Restore(null, null);
        Assert.Empty(engine.Records);
        Assert.Null(engine.Session);
    }

    [Fact]
    public void Days_FollowTheLocalZone()
    {
        var at = new DateTimeOffset(2025, 3, 10, 23, 30, 0, TimeSpan.Zero);
        var engine = new PomodoroEngine(new FakeTime(at, Plus1));
        engine.Restore(null, [Done(at)]);

        // 23:30 UTC is 00:30 of the next day at the one-hour offset, so both Today and the record
        // fall on the later local date.
        Assert.Equal(new DateOnly(2025, 3, 11), engine.Today);
        Assert.Equal(1, engine.CompletedOn(new DateOnly(2025, 3, 11)));
        Assert.Equal(TimeSpan.FromMinutes(25), engine.FocusTimeOn(new DateOnly(2025, 3, 11)));
        Assert.Equal(0, engine.CompletedOn(new DateOnly(2025, 3, 10)));
    }

    [Fact]
    public void StreakAndLastDays_CountGoalDays()
    {
        var engine = new PomodoroEngine(new FakeTime(T0));
        var d = (int days) => T0.AddDays(-days);
        // Goal 2: yesterday and the day before are reached, three days back is a gap, four back again.
        engine.Restore(null, [Done(d(0)), Done(d(0), false), Done(d(1)), Done(d(1)), Done(d(2)), Done(d(2)), Done(d(4)), Done(d(4))]);

        // Goal 0 gives 0. With goal 2, today has only one completed record (the other is not
        // completed), yet it does not break the streak. Yesterday and the day before count, and
        // the empty day three back stops it at 2. With goal 1 today itself counts, giving 3.
        Assert.Equal(0, engine.Streak(0));
        Assert.Equal(2, engine.Streak(2)); // today still open
        Assert.Equal(3, engine.Streak(1));

        // LastDays lists the days oldest first and ends with today. The counts include only
        // completed records, so today shows 1 and the empty days show 0.
        var days = engine.LastDays(7);
        Assert.Equal(new DateOnly(2025, 3, 4), days[0].Day);
        Assert.Equal((new DateOnly(2025, 3, 10), 1), days[^1]);
        Assert.Equal([0, 0, 2, 0, 2, 2, 1], days.Select(x => x.Completed));
        Assert.Empty(engine.LastDays(0));
    }

    [Fact]
    public void ExportCsv_WritesLocalTimesInOrder()
    {
        var engine = new PomodoroEngine(new FakeTime(T0, Plus1));
        engine.Restore(null,
        [
            new(new DateTimeOffset(2025, 3, 10, 8, 0, 0, TimeSpan.Zero), TimeSpan.FromMinutes(22.5), "A;B", true),
            new(new DateTimeOffset(2025, 3, 9, 7, 5, 0, TimeSpan.Zero), TimeSpan.FromMinutes(10), null, false),
        ]);

        // Rows are sorted by start time and shown in the local zone, so 08:00 UTC becomes 09:00.
        // Minutes use a decimal comma, semicolons in a task become commas, a null task is empty,
        // and Completed prints as ja or nein.
        Assert.Equal("Datum;Start;Minuten;Aufgabe;Gezählt\n2025-03-09;08:05;10;;nein\n2025-03-10;09:00;22,5;A,B;ja\n",
            engine.ExportCsv());
    }
}
