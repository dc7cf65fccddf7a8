/*
 * Keeps up to three named stopwatches, each an Entry that pairs an immutable NamedStopwatch record
 * with a monotonic start timestamp from the TimeProvider; only that timestamp decides whether a
 * stopwatch is running. Elapsed time is the stored AccumulatedBeforeStart plus the monotonic time
 * since the timestamp, and Pause folds that span into the record. Each call that changes a
 * stopwatch replaces its record with a `with` copy and raises Changed. Snapshot turns running
 * timestamps into a wall-clock StartedUtc, which Restore turns back into accumulated time plus a
 * fresh timestamp.
 */
using WinNotch.Core;

namespace WinNotch.Modules.TimerStopwatch.Model;

/// Bis zu drei benannte Stoppuhren mit Rundenzeiten — Controller-Rolle wie TimerEngine.
public sealed class StopwatchEngine
{
    private readonly TimeProvider _time;
    /// <summary>
    /// Kept in insertion order, which is the order Stopwatches returns.
    /// </summary>
    private readonly List<Entry> _entries = new();
    public const int MaxStopwatches = 3;

    public StopwatchEngine(TimeProvider time)
    {
        _time = time;
    }

    public event Action? Changed;

    /// <summary>
    /// Builds a new list on each access, so later adds or removals don't show up in a list a caller
    /// already holds.
    /// </summary>
    public IReadOnlyList<NamedStopwatch> Stopwatches => _entries.Select(e => e.Data).ToList();
    public bool AnyRunning => _entries.Any(e => e.StartTimestamp != null);

    public NamedStopwatch? Add(string? name = null)
    {
        // Returns null at the limit, so callers must handle a missing stopwatch.
        if (_entries.Count >= MaxStopwatches) return null;
        var sw = new NamedStopwatch(Guid.NewGuid(), name ?? NextName(), TimeSpan.Zero, null, Array.Empty<StopwatchLap>());
        _entries.Add(new Entry { Data = sw });
        Changed?.Invoke();
        return sw;
    }

    // "Stoppuhr N" mit der niedrigsten freien Nummer — stabil auch nach dem Löschen.
    private string NextName()
    {
        // The loop has no upper bound but ends within four tries, because at most three names can
        // be taken. Example: with "Stoppuhr 1" and "Stoppuhr 3" present, it returns "Stoppuhr 2".
        for (int i = 1; ; i++)
        {
            var candidate = $"Stoppuhr {i}";
            if (_entries.All(e => e.Data.Name != candidate)) return candidate;
        }
    }

    public void Remove(Guid id)
    {
        if (_entries.RemoveAll(e => e.Data.Id == id) > 0) Changed?.Invoke();
    }

    public bool IsRunning(Guid id) => Find(id)?.StartTimestamp != null;

    public TimeSpan Elapsed(Guid id)
    {
        var e = Find(id);
        if (e == null) return TimeSpan.Zero;
        // Example: 30 s accumulated and 12 s since the timestamp gives 42 s; an unknown id gives
        // zero.
        return e.Data.AccumulatedBeforeStart + (e.StartTimestamp is { } ts ? _time.GetElapsedTime(ts) : TimeSpan.Zero);
    }

    public void Start(Guid id)
    {
        var e = Find(id);
        // A second Start is ignored, so the running timestamp is not replaced and time already run
        // is not lost.
        if (e == null || e.StartTimestamp != null) return;
        e.StartTimestamp = _time.GetTimestamp();
        e.Data = e.Data with { StartedUtc = _time.GetUtcNow() };
        Changed?.Invoke();
    }

    public void Pause(Guid id)
    {
        var e = Find(id);
        if (e?.StartTimestamp is not { } ts) return;
        // Folds the running span into the record before the timestamp is cleared; swapping the two
        // steps would lose that span.
        e.Data = e.Data with { AccumulatedBeforeStart = e.Data.AccumulatedBeforeStart + _time.GetElapsedTime(ts), StartedUtc = null };
        e.StartTimestamp = null;
        Changed?.Invoke();
    }

    public void Toggle(Guid id)
    {
        if (IsRunning(id)) Pause(id); else Start(id);
    }

    public void Reset(Guid id)
    {
        var e = Find(id);
        if (e == null) return;
        e.StartTimestamp = null;
        e.Data = e.Data with { AccumulatedBeforeStart = TimeSpan.Zero, StartedUtc = null, Laps = Array.Empty<StopwatchLap>() };
        Changed?.Invoke();
    }

    /// Runde festhalten; nur wenn schon Zeit gelaufen ist.
    public StopwatchLap? Lap(Guid id)
    {
        var e = Find(id);
        if (e == null) return null;
        var total = Elapsed(id);
        // Returns null for a stopwatch that was never started or was just reset; a paused
        // stopwatch with time on it still records a lap.
        if (total <= TimeSpan.Zero) return null;
        var prev = e.Data.Laps.Count > 0 ? e.Data.Laps[e.Data.Laps.Count - 1].TotalTime : TimeSpan.Zero;
        // Example: previous lap total 1:10 and current total 1:45 gives lap time 0:35 with the
        // next consecutive number.
        var lap = new StopwatchLap(e.Data.Laps.Count + 1, total - prev, total);
        e.Data = e.Data with { Laps = e.Data.Laps.Append(lap).ToList() };
        Changed?.Invoke();
        return lap;
    }

    public void Rename(Guid id, string name)
    {
        var e = Find(id);
        // A blank name is ignored and the old name stays.
        if (e == null || string.IsNullOrWhiteSpace(name)) return;
        e.Data = e.Data with { Name = name.Trim() };
        Changed?.Invoke();
    }

    public NamedStopwatch? Get(Guid id) => Find(id)?.Data;
    private Entry? Find(Guid id) => _entries.FirstOrDefault(e => e.Data.Id == id);

    /// Zum Persistieren: StartedUtc laufender Uhren aus der monotonen Zeit neu berechnen,
    /// damit Restore die Laufzeit fortsetzen kann.
    public IReadOnlyList<NamedStopwatch> Snapshot() => _entries.Select(e =>
    {
        var sw = e.Data;
        // Example: running for 90 s at 12:00:00 gives StartedUtc 11:58:30.
        if (e.StartTimestamp is long ts)
            sw = sw with { StartedUtc = _time.GetUtcNow() - _time.GetElapsedTime(ts) };
        return sw;
    }).ToList();

    public void Restore(IEnumerable<NamedStopwatch> items)
    {
        _entries.Clear();
        var now = _time.GetUtcNow();
        // Items beyond the limit are dropped without notice.
        foreach (var sw in items.Take(MaxStopwatches))
        {
            // A null lap list from storage becomes an empty list.
            var entry = new Entry { Data = sw with { Laps = sw.Laps?.ToList() ?? new List<StopwatchLap>() } };
            // A start time in the future, e.g. after the clock was set back, leaves the stopwatch
            // paused with its stored total, and the start time is dropped.
            if (entry.Data.StartedUtc is { } startedUtc && startedUtc <= now)
            {
                // Example: 5 min stored and StartedUtc 10 min ago gives 15 min accumulated, and
                // the new timestamp continues counting from now.
                entry.Data = entry.Data with { AccumulatedBeforeStart = sw.AccumulatedBeforeStart + (now - startedUtc), StartedUtc = now };
                entry.StartTimestamp = _time.GetTimestamp();
            }
            else entry.Data = entry.Data with { StartedUtc = null };
            _entries.Add(entry);
        }
        Changed?.Invoke();
    }

    // MARK: Anzeige, Export

    /// CSV für eine Stoppuhr — Semikolon-getrennt (DE-Excel), Kopfzeile.
    public static string ToCsv(NamedStopwatch sw)
    {
        // A name with a semicolon, quote or line break is quoted, inner quotes doubled.
        var name = sw.Name.IndexOfAny([';', '"', '\r', '\n']) < 0 ? sw.Name : $"\"{sw.Name.Replace("\"", "\"\"")}\"";
        // Lines end with a bare line feed; two header lines come before the laps.
        var sb = new System.Text.StringBuilder($"Stoppuhr;{name}\nRunde;Rundenzeit;Gesamtzeit\n");
        foreach (var lap in sw.Laps)
            sb.Append(lap.Number).Append(';').Append(Format(lap.LapTime, true))
              .Append(';').Append(Format(lap.TotalTime, true)).Append('\n');
        return sb.ToString();
    }

    /// hh:mm:ss(,f) oder mm:ss — decimals 1 = Zehntel, 2 = Hundertstel.
    public static string Format(TimeSpan t, bool hours, int decimals = 0)
    {
        // Hours are shown when requested or from one hour on, and TotalHours lets them exceed 24:
        // 26 h 3 min gives "26:03:00", while 75 s gives "01:15".
        string base_ = hours || t.TotalHours >= 1
            ? $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{(int)t.TotalMinutes:00}:{t.Seconds:00}";
        // Milliseconds are cut off, not rounded: 459 ms gives ",4" or ",45"; any other decimals
        // value adds no fraction.
        return decimals switch
        {
            1 => base_ + "," + (t.Milliseconds / 100).ToString(),
            2 => base_ + "," + (t.Milliseconds / 10).ToString("00"),
            _ => base_,
        };
    }

    private sealed class Entry
    {
        public required NamedStopwatch Data;
        /// <summary>
        /// Null means the stopwatch is not running.
        /// </summary>
        public long? StartTimestamp;
    }
}
