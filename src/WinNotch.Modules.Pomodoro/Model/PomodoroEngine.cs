using System.Text;
using WinNotch.Core;

namespace WinNotch.Modules.Pomodoro.Model;

/// <summary>
/// Zustandsmaschine der Pomodoro-Sitzung. Vollständig ohne
/// Zeitbezug der realen Uhr: Die Zeit liefert ein <see cref="TimeProvider"/>, damit der
/// Ablauf unter Test steuerbar bleibt. Der Abschluss einer Phase verlängert — anders als
/// beim Timer — nicht die aktuelle, sondern startet die nächste.
/// </summary>
public sealed class PomodoroEngine
{
    /// <summary>Schwelle, ab der eine vorzeitig beendete Fokuszeit als gezählt gilt.</summary>
    public const double CompletionThreshold = 0.90;

    private readonly List<PomodoroRecord> _records = [];
    private readonly TimeProvider _time;

    public PomodoroEngine(TimeProvider time) => _time = time;

    public PomodoroSession? Session { get; private set; }
    public IReadOnlyList<PomodoroRecord> Records => _records;
    public bool IsActive => Session is not null;

    /// <summary>
    /// Abgeschlossene Phase, nächste Phase und ob diese automatisch startet —
    /// für Meldungen wie „Fokus beendet, Pause starten?“.
    /// </summary>
    public event Action<PomodoroPhase, PomodoroPhase, bool>? PhaseCompleted;

    public event Action? Changed;

    private DateTimeOffset Now => _time.GetUtcNow();

    public void Start(PomodoroProfile profile, string? taskName)
    {
        var now = Now;
        Session = new PomodoroSession(Guid.NewGuid(),
            string.IsNullOrWhiteSpace(taskName) ? null : taskName.Trim(),
            profile, PomodoroPhase.Focus, Round: 1,
            PhaseTargetUtc: now + profile.Focus, RemainingWhenPaused: profile.Focus,
            State: TimerState.Running) { PhaseDuration = profile.Focus, PhaseStartedUtc = now };
        Changed?.Invoke();
    }

    public TimeSpan Remaining
    {
        get
        {
            var s = Session;
            if (s is null) return TimeSpan.Zero;
            return s.State == TimerState.Running && s.PhaseTargetUtc is { } target
                ? (target - Now > TimeSpan.Zero ? target - Now : TimeSpan.Zero)
                : s.RemainingWhenPaused;
        }
    }

    /// <summary>Ansicht als Zeitstrahl: Restanteil je Phase in [0,1].</summary>
    public double RemainingFraction
    {
        get
        {
            var s = Session;
            return s is null || s.PhaseDuration.Ticks <= 0
                ? 0
                : Math.Clamp(Remaining / s.PhaseDuration, 0, 1);
        }
    }

    public void Pause()
    {
        if (Session is not { State: TimerState.Running } s) return;
        // Remaining is read while Session is still running, so it captures the live rest before
        // the target is cleared.
        Session = s with { State = TimerState.Paused, RemainingWhenPaused = Remaining, PhaseTargetUtc = null };
        Changed?.Invoke();
    }

    public void Resume()
    {
        if (Session is not { } s) return;
        // A phase waiting for confirmation is paused but has not begun, so resuming it starts it
        // through ConfirmNext, which clears the flag and resets the start time.
        if (s.AwaitingConfirmation)
        {
            ConfirmNext();
            return;
        }
        if (s.State != TimerState.Paused) return;
        Session = s with { State = TimerState.Running, PhaseTargetUtc = Now + s.RemainingWhenPaused };
        Changed?.Invoke();
    }

    public void Toggle()
    {
        if (Session?.State == TimerState.Running) Pause();
        else Resume();
    }

    /// <summary>
    /// Verlängert die aktuelle Phase: sie läuft weiter bzw. pausiert zu einem längeren
    /// Restwert. Wartet die Sitzung auf Bestätigung, geschieht nichts.
    /// </summary>
    public void Extend(TimeSpan delta)
    {
        if (Session is not { } s) return;
        if (s.AwaitingConfirmation) return;

        // PhaseDuration grows along with the target so that RemainingFraction stays within [0,1]
        // and the recorded focus (planned minus rest) includes the extra time. Example: a 25 min
        // phase with 5 min left, extended by 10, becomes 35 min with 15 left.
        Session = s.State == TimerState.Running
            ? s with { PhaseTargetUtc = s.PhaseTargetUtc + delta, PhaseDuration = s.PhaseDuration + delta }
            : s with { RemainingWhenPaused = s.RemainingWhenPaused + delta, PhaseDuration = s.PhaseDuration + delta };
        Changed?.Invoke();
    }

    /// <summary>
    /// Ende der aktuellen Phase ohne Warten: in Fokus wird die bis dahin gearbeitete Zeit
    /// als (gegebenenfalls teilweise) gezählt gespeichert, sofern die Phase nicht auf
    /// Bestätigung wartet.
    /// </summary>
    public void Skip()
    {
        if (Session is not { } s) return;
        // A phase waiting for confirmation has not started, so skipping it moves on without a
        // record.
        CompletePhase(!s.AwaitingConfirmation);
    }

    /// <summary>Abbruch der Sitzung; eine laufende Fokuszeit bleibt gezählt (anteilig), Pausen nie.</summary>
    public void Cancel()
    {
        if (Session is not { } s) return;
        if (s.Phase == PomodoroPhase.Focus && !s.AwaitingConfirmation) RecordFocus(s);
        Session = null;
        Changed?.Invoke();
    }

    public void ConfirmNext()
    {
        if (Session is not { AwaitingConfirmation: true } s) return;
        var now = Now;
        // The start time is reset here, so a record's start is the time of confirmation, not the
        // time the previous phase ended.
        Session = s with
        {
            AwaitingConfirmation = false, State = TimerState.Running,
            PhaseTargetUtc = now + s.PhaseDuration, RemainingWhenPaused = s.PhaseDuration,
            PhaseStartedUtc = now
        };
        Changed?.Invoke();
    }

    public void Tick()
    {
        if (Session is { State: TimerState.Running, PhaseTargetUtc: { } target } && target <= Now)
            CompletePhase();
    }

    private void CompletePhase(bool record = true)
    {
        var s = Session;
        if (s is null) return;
        var profile = s.Profile;

        PomodoroPhase next;
        int nextRound;
        bool autoStart;
        if (s.Phase == PomodoroPhase.Focus)
        {
            if (record) RecordFocus(s);
            // The break keeps the round of the focus it follows. The round only advances after a
            // short break and returns to 1 after a long one.
            next = s.Round >= profile.RoundsUntilLongBreak ? PomodoroPhase.LongBreak : PomodoroPhase.ShortBreak;
            nextRound = s.Round;
            autoStart = profile.AutoStartBreaks;
        }
        else
        {
            next = PomodoroPhase.Focus;
            nextRound = s.Phase == PomodoroPhase.LongBreak ? 1 : s.Round + 1;
            autoStart = profile.AutoStartFocus;
        }

        var now = Now;
        var duration = profile.DurationOf(next);
        Session = s with
        {
            Phase = next, Round = nextRound, PhaseDuration = duration, RemainingWhenPaused = duration,
            State = autoStart ? TimerState.Running : TimerState.Paused,
            PhaseTargetUtc = autoStart ? now + duration : null,
            AwaitingConfirmation = !autoStart,
            PhaseStartedUtc = now
        };
        // s still holds the finished phase, so the event reports the old phase and the new one.
        PhaseCompleted?.Invoke(s.Phase, next, autoStart);
        Changed?.Invoke();
    }

    private void RecordFocus(PomodoroSession s)
    {
        // Fokusanteil = Planzeit minus Restzeit; gezählt wird nur ein positiver Anteil.
        var planned = s.PhaseDuration;
        // The rest is clamped at zero, so an overrun phase records exactly its planned duration.
        var rest = s.State == TimerState.Running && s.PhaseTargetUtc is { } target
            ? (target - Now > TimeSpan.Zero ? target - Now : TimeSpan.Zero)
            : s.RemainingWhenPaused;
        var focus = planned - rest;
        if (focus <= TimeSpan.Zero) return;
        _records.Add(new PomodoroRecord(s.PhaseStartedUtc, focus, s.TaskName,
            s.PhaseDuration > TimeSpan.Zero && focus / s.PhaseDuration >= CompletionThreshold));
        Trim();
    }

    public void RenameTask(string? name)
    {
        if (Session is not { } s) return;
        Session = s with { TaskName = string.IsNullOrWhiteSpace(name) ? null : name.Trim() };
        Changed?.Invoke();
    }

    public void Restore(PomodoroSession? session, IEnumerable<PomodoroRecord>? records)
    {
        _records.Clear();
        if (records is not null) _records.AddRange(records);
        Trim();
        Session = session;
        Changed?.Invoke();
    }

    private void Trim()
    {
        // The 90 days are measured back from the current instant, not from local midnight.
        var limit = Now.AddDays(-90);
        _records.RemoveAll(r => r.StartedUtc < limit);
    }

    private DateOnly LocalDate(DateTimeOffset utc)
        => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(utc, _time.LocalTimeZone).DateTime);

    public DateOnly Today => LocalDate(Now);

    /// <summary>Anzahl vollständig abgeschlossener Sitzungen an einem Tag.</summary>
    public int CompletedOn(DateOnly day)
        => _records.Count(r => r.Completed && LocalDate(r.StartedUtc) == day);

    public TimeSpan FocusTimeOn(DateOnly day)
        => _records.Where(r => LocalDate(r.StartedUtc) == day)
            .Aggregate(TimeSpan.Zero, (a, r) => a + r.FocusDuration);

    /// <summary>
    /// Serie von vollständig abgeschlossenen Tagen: der heutige Tag steht erst
    /// nach Erreichen des Tagesziels in der Serie; ist er noch offen, zählt die Serie der
    /// endenden abgeschlossenen Tage.
    /// </summary>
    public int Streak(int dailyGoal)
    {
        // A goal of zero or less returns early; otherwise CompletedOn(day) >= 0 would hold for
        // every day and the loop below would never end.
        if (dailyGoal <= 0) return 0;
        var day = Today;
        // If today's goal is not yet reached, today does not break the streak; counting starts
        // with yesterday.
        if (CompletedOn(day) < dailyGoal) day = day.AddDays(-1);
        var streak = 0;
        while (CompletedOn(day) >= dailyGoal)
        {
            streak++;
            day = day.AddDays(-1);
        }
        return streak;
    }

    /// <summary>Die letzten <paramref name="n"/> Tage als Reihe für ein Diagramm.</summary>
    public IReadOnlyList<(DateOnly Day, int Completed)> LastDays(int n)
    {
        var today = Today;
        // Oldest day first. For n = 7, i = 0 gives today minus 6 and i = 6 gives today. For n <= 0
        // the list is empty.
        return Enumerable.Range(0, n)
            .Select(i => today.AddDays(i - n + 1))
            .Select(d => (d, CompletedOn(d)))
            .ToList();
    }

    /// <summary>CSV-Dump aller aufgehobenen Einträge, Semikolon-getrennt, Beginn nach Ortszeit.</summary>
    public string ExportCsv()
    {
        var sb = new StringBuilder("Datum;Start;Minuten;Aufgabe;Gezählt\n");
        foreach (var r in _records.OrderBy(r => r.StartedUtc))
        {
            var local = TimeZoneInfo.ConvertTime(r.StartedUtc, _time.LocalTimeZone);
            sb.Append(local.ToString("yyyy-MM-dd")).Append(';')
              .Append(local.ToString("HH:mm")).Append(';')
              .Append(Math.Round(r.FocusDuration.TotalMinutes, 1).ToString(System.Globalization.CultureInfo.GetCultureInfo("de-DE"))).Append(';')
              .Append((r.TaskName ?? "").Replace(';', ',')).Append(';')
              .Append(r.Completed ? "ja" : "nein")
              .Append('\n');
        }
        return sb.ToString();
    }
}
