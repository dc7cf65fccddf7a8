/*
 * Keeps up to five countdown timers as immutable records, replacing a list element with a `with`
 * copy on each change. A running timer stores its end time TargetUtc and derives its remaining
 * time from the TimeProvider's UTC clock, while a ready or paused timer stores RemainingWhenPaused
 * instead. Most commands go through Update, which raises Changed only when the record actually
 * differs. Tick must be called periodically: it moves due timers to Finished or, when repeating,
 * to their next end time, and raises Finished for each.
 */
using WinNotch.Core;

namespace WinNotch.Modules.TimerStopwatch.Model;

/// Controller-Rolle: State hier, UI rendert per DataContext/Timer.
/// Laufzeit ist targetUtc-basiert, damit Uhrzeitwechsel/Ruhezustand die Restzeit nicht verfälschen.
public sealed class TimerEngine
{
    private readonly TimeProvider _time;
    private readonly List<CountdownTimer> _timers = new();
    public const int MaxTimers = 5;

    public TimerEngine(TimeProvider time)
    {
        _time = time;
    }

    public IReadOnlyList<CountdownTimer> Timers => _timers;
    public event Action<CountdownTimer, bool>? Finished;   // (timer, overdue)
    public event Action? Changed;

    private DateTimeOffset Now => _time.GetUtcNow();
    /// <summary>
    /// Finished timers don't count, so they never block new timers.
    /// </summary>
    public int ActiveCount => _timers.Count(t => t.State != TimerState.Finished);

    // MARK: Anlegen/Steuerung

    public CountdownTimer? Start(string name, TimeSpan duration, TimerEndAction action = TimerEndAction.SoundAndMessage, string? target = null)
    {
        // Returns null for a zero or negative duration or when five timers are active.
        if (duration <= TimeSpan.Zero || ActiveCount >= MaxTimers) return null;
        // The timer runs at once; RemainingWhenPaused already holds the full duration, and Repeat
        // is set only for the Repeat end action.
        var t = new CountdownTimer(
            Guid.NewGuid(), string.IsNullOrWhiteSpace(name) ? DefaultName(duration) : name.Trim(),
            duration, Now + duration, duration, TimerState.Running, action, "alarm",
            action == TimerEndAction.Repeat) { Target = target };
        _timers.Add(t);
        Changed?.Invoke();
        return t;
    }

    public static string DefaultName(TimeSpan d)
    {
        // Example: 1 h 5 min gives "1 h 05 min", 90 s gives "1:30 min", 45 s gives "45 s";
        // fractions of a second are not shown.
        if (d.TotalHours >= 1) return $"{(int)d.TotalHours} h {d.Minutes:00} min";
        if (d.TotalMinutes >= 1) return d.Seconds == 0 ? $"{(int)d.TotalMinutes} min" : $"{(int)d.TotalMinutes}:{d.Seconds:00} min";
        return $"{d.Seconds} s";
    }

    public CountdownTimer? Get(Guid id) => _timers.FirstOrDefault(t => t.Id == id);

    /// Verbleibende Zeit — bei laufendem Timer aus der Endzeit abgeleitet.
    public TimeSpan Remaining(CountdownTimer t) => t.State switch
    {
        TimerState.Running when t.TargetUtc is { } target => target - Now is { } d && d > TimeSpan.Zero ? d : TimeSpan.Zero,
        TimerState.Finished => TimeSpan.Zero,
        _ => t.RemainingWhenPaused,
    };

    /// Restzeit-Anteil 0…1 für freundliche Countdown-Anzeigen.
    public double RemainingFraction(CountdownTimer t)
        => t.Duration <= TimeSpan.Zero ? 0 : Math.Clamp(Remaining(t) / t.Duration, 0, 1);

    /// Timer mit der kürzesten verbleibenden Zeit (laufende vor bereiten/pausierten).
    public CountdownTimer? Soonest =>
        _timers.Where(t => t.State == TimerState.Running).OrderBy(Remaining).FirstOrDefault()
        ?? _timers.FirstOrDefault(t => t.State is TimerState.Ready or TimerState.Paused);

    /// <summary>
    /// Captures the remaining time at this instant and clears the target, so the countdown stops;
    /// in any other state the record is returned unchanged and Update raises nothing.
    /// </summary>
    public void Pause(Guid id) => Update(id, t => t.State == TimerState.Running
        ? t with { State = TimerState.Paused, RemainingWhenPaused = Remaining(t), TargetUtc = null }
        : t);

    /// <summary>
    /// The new end time counts from now, so time spent paused is not deducted.
    /// </summary>
    public void Resume(Guid id) => Update(id, t => t.State is TimerState.Ready or TimerState.Paused
        ? t with { State = TimerState.Running, TargetUtc = Now + t.RemainingWhenPaused }
        : t);

    public void Toggle(Guid id)
    {
        var t = Get(id);
        // An unknown id falls through to Resume, where Update finds nothing and does nothing.
        if (t?.State == TimerState.Running) Pause(id); else Resume(id);
    }

    public void Reset(Guid id) => Update(id, t => t with
    {
        State = TimerState.Ready, TargetUtc = null, RemainingWhenPaused = t.Duration, FinishedAtUtc = null,
    });

    public void Remove(Guid id)
    {
        if (_timers.RemoveAll(t => t.Id == id) > 0) Changed?.Invoke();
    }

    /// Verkürzen/verlängern um delta — die Gesamtdauer zieht mit, damit der Restanteil stimmt.
    /// Ein angehaltener, bereiter oder fertiger Timer wird nicht unter null Restzeit verkürzt.
    public void Add(Guid id, TimeSpan delta) => Update(id, t => t.State switch
    {
        TimerState.Running => t with { TargetUtc = t.TargetUtc + delta, Duration = t.Duration + delta },
        TimerState.Finished when delta > TimeSpan.Zero => t with { State = TimerState.Running, TargetUtc = Now + delta, Duration = delta, RemainingWhenPaused = delta, FinishedAtUtc = null },
        _ when t.RemainingWhenPaused + delta > TimeSpan.Zero => t with { RemainingWhenPaused = t.RemainingWhenPaused + delta, Duration = t.Duration + delta },
        _ => t,
    });

    public void Rename(Guid id, string name) => Update(id, t => t with { Name = name });
    /// <summary>
    /// Repeat is kept in step with the end action on every change.
    /// </summary>
    public void SetEndAction(Guid id, TimerEndAction action) => Update(id, t => t with { EndAction = action, Repeat = action == TimerEndAction.Repeat });

    // MARK: Fertigwerden

    /// Wird periodisch aufgerufen (auch bei Uhrzeit-/Zeitzonenwechsel).
    public void Tick()
    {
        // Read once so all timers in one tick are compared against the same instant.
        var now = Now;
        var changed = false;
        for (int i = 0; i < _timers.Count; i++)
        {
            var t = _timers[i];
            if (t.State != TimerState.Running || t.TargetUtc is not { } target || target > now) continue;
            // More than five seconds late, for example after sleep, counts as overdue.
            var overdue = now - target > TimeSpan.FromSeconds(5);
            if (t.Repeat && t.Duration > TimeSpan.Zero)
            {
                // Example: duration 10 min, target 12:00, now 12:25 gives next 12:30; the missed
                // 12:10 and 12:20 fire no extra events, and FinishedAtUtc keeps the target that
                // was reached.
                var next = target;
                while (next <= now) next += t.Duration;      // auf den nächsten Termin ausrichten — verpasste nicht nachholen
                _timers[i] = t with { TargetUtc = next, FinishedAtUtc = target };
            }
            else
            {
                _timers[i] = t with { State = TimerState.Finished, TargetUtc = null, RemainingWhenPaused = TimeSpan.Zero, FinishedAtUtc = target };
            }
            changed = true;
            // Raised after the list element is replaced, so handlers that call Get see the updated
            // record.
            Finished?.Invoke(_timers[i], overdue);
        }
        // At most one Changed per Tick, however many timers became due.
        if (changed) Changed?.Invoke();
    }

    // MARK: Persistenz

    public IReadOnlyList<CountdownTimer> Snapshot() => _timers.ToList();

    public void Restore(IEnumerable<CountdownTimer> timers)
    {
        _timers.Clear();
        // Finished timers are dropped; running timers keep their TargetUtc, so one that ended
        // while stored becomes due on the next Tick.
        _timers.AddRange(timers.Where(t => t.State != TimerState.Finished).Take(MaxTimers));
        Changed?.Invoke();
    }

    private void Update(Guid id, Func<CountdownTimer, CountdownTimer> change)
    {
        int idx = _timers.FindIndex(t => t.Id == id);
        if (idx < 0) return;
        var updated = change(_timers[idx]);
        // Record value equality skips the event when nothing changed.
        if (updated == _timers[idx]) return;
        _timers[idx] = updated;
        Changed?.Invoke();
    }
}
