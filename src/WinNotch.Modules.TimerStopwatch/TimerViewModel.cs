/*
 * Connects a timer engine and a stopwatch engine to the tile's bindable state. Each engine's
 * Changed event runs SyncTimers or SyncStopwatches, which rebuild the bound collections and the
 * selection from the engine's lists and then call RefreshTimes to format the remaining and elapsed
 * times. The timer and stopwatch selections are held as ids, not item references, so they survive
 * rebuilds. For timers, Guid.Empty marks input mode, where the draft field is edited instead of a
 * running timer. The tab, the draft duration, the default end action and the templates are read
 * from module settings in the constructor and written back whenever they change.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WinNotch.Core;
using WinNotch.Modules.TimerStopwatch.Model;

namespace WinNotch.Modules.TimerStopwatch;

/// <summary>
/// View-Model der Timer-/Stoppuhr-Kachel.
/// </summary>
public sealed partial class TimerViewModel : ObservableObject
{
    /// <summary>
    /// Minute presets for the quick-start buttons; QuickStart converts whatever argument it
    /// receives with Convert.ToInt32.
    /// </summary>
    public static readonly IReadOnlyList<int> QuickMinutes = [1, 3, 5, 10, 15, 25, 45, 60];

    /// <summary>
    /// German culture, used only by BookTime so the hour figure has a decimal comma.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// The order of this table sets the cycling order in CycleEndAction, and EndActionLabel looks
    /// up its label here, so every TimerEndAction shown must have an entry or First throws.
    /// </summary>
    private static readonly (TimerEndAction Action, string Label)[] EndActions =
    [
        (TimerEndAction.SoundAndMessage, "Ton + Meldung"),
        (TimerEndAction.MessageOnly, "Nur Meldung"),
        (TimerEndAction.Repeat, "Wiederholen"),
        (TimerEndAction.LockPc, "PC sperren"),
        (TimerEndAction.Sleep, "Energiesparen"),
        (TimerEndAction.Shutdown, "Herunterfahren")
    ];

    private readonly TimerEngine _timers;
    private readonly StopwatchEngine _stopwatches;
    private readonly IModuleSettings _settings;
    /// <summary>
    /// Null means "pick one automatically on the next sync"; Guid.Empty means input mode is wanted,
    /// and SyncTimers leaves it alone.
    /// </summary>
    private Guid? _selectedTimerId;
    private Guid? _selectedStopwatchId;

    public TimerViewModel(TimerEngine timers, StopwatchEngine stopwatches, IModuleSettings settings)
    {
        _timers = timers;
        _stopwatches = stopwatches;
        _settings = settings;
        // Clamped so a stored value outside 0..1 cannot select a tab that does not exist.
        _tab = Math.Clamp(settings.Get("tab", 0), 0, 1);
        // Written to the backing field so OnEndActionChanged does not fire and write the same
        // value back to settings.
        _endAction = SavedEndAction;
        _draft = TimeSpan.FromSeconds(settings.Get("draftSeconds", 300)); // 05:00
        // Stored templates replace the two defaults entirely; the defaults apply only when no
        // "templates" entry exists.
        foreach (var template in settings.Get("templates", DefaultTemplates())!)
            Templates.Add(template);

        // The handlers are attached before the first sync so no engine change is missed; the
        // explicit calls fill the collections from timers and stopwatches that already exist.
        _timers.Changed += SyncTimers;
        _stopwatches.Changed += SyncStopwatches;
        SyncTimers();
        SyncStopwatches();
    }

    public event EventHandler? FocusInputRequested;

    /// <summary>
    /// Raised by NewTimer so the view can move keyboard focus into the input box.
    /// </summary>
    public void RequestInputFocus() =>
        FocusInputRequested?.Invoke(this, EventArgs.Empty);

    private static List<TimerTemplate> DefaultTemplates() =>
    [
        new("Teebeutel", TimeSpan.FromMinutes(4), TimerEndAction.SoundAndMessage),
        new("Meeting-Puffer", TimeSpan.FromMinutes(10), TimerEndAction.SoundAndMessage)
    ];

    /// <summary>Kachelmodus: „timer" bei gewähltem Timer, sonst „idle";
    /// die Stoppuhr beeinflusst ihn nicht.</summary>
    private void UpdateTileMode() => TileMode = HasTimer ? "timer" : "idle";

    // Die Minuten-Anzeige zeigt die Gesamtminuten.
    public string DraftMinutes => ((int)Draft.TotalMinutes).ToString("00");
    /// <summary>
    /// Combined with DraftMinutes, 1 h 30 min 5 s shows as "90" and "05", because only the seconds
    /// part is taken here.
    /// </summary>
    public string DraftSeconds => Draft.Seconds.ToString("00");
    public string EndActionLabel => EndActions.First(e => e.Action == EndAction).Label;

    // ---------------------------------------------------------------- Timer-Modell

    [ObservableProperty] private int _tab;

    /// <summary>Kachelmodus: „idle" oder „timer".</summary>
    [ObservableProperty] private string _tileMode = "idle";

    /// <summary>
    /// Reconciled by id in SyncTimers, so existing item objects keep their identity across engine
    /// changes.
    /// </summary>
    public ObservableCollection<TimerItemViewModel> Timers { get; } = [];
    public ObservableCollection<TimerTemplate> Templates { get; } = [];

    [ObservableProperty]
    private TimeSpan _draft; // MM:SS im Eingabefeld (wird im Konstruktor geladen)

    [ObservableProperty] private string _timerCountText = "";
    [ObservableProperty] private string _input = "";
    [ObservableProperty] private string _inputHint = "z. B. Pizza 12m · 1h30 · bis 14:15";
    [ObservableProperty] private TimerEndAction _endAction;
    [ObservableProperty] private TimerItemViewModel? _selectedTimer;
    [ObservableProperty] private bool _hasTimer;

    /// <summary>1–3 Reiter für Stoppuhr 1–3 (Tab 1 im Timer-Bereich).</summary>
    public ObservableCollection<StopwatchChipViewModel> Stopwatches { get; } = [];

    /// <summary>Runden der aktiven Stoppuhr (neueste oben).</summary>
    public ObservableCollection<LapViewModel> Laps { get; } = [];
    [ObservableProperty] private string _stopwatchMain = "00:00";
    [ObservableProperty] private string _stopwatchFraction = ",00";
    [ObservableProperty] private string _stopwatchName = "";
    [ObservableProperty] private bool _stopwatchRunning;
    [ObservableProperty] private bool _canAddStopwatch = true;

    partial void OnTabChanged(int value) => _settings.Set("tab", value);
    /// <summary>
    /// Draft has no setter logic of its own, so this notifies both derived texts and persists the
    /// value; fractional seconds are dropped when it is stored.
    /// </summary>
    partial void OnDraftChanged(TimeSpan value)
    {
        OnPropertyChanged(nameof(DraftMinutes));
        OnPropertyChanged(nameof(DraftSeconds));
        _settings.Set("draftSeconds", (int)value.TotalSeconds);
    }

    /// <summary>Gespeicherte Voreinstellung für neue Timer.</summary>
    private TimerEndAction SavedEndAction => _settings.Get("endAction", TimerEndAction.SoundAndMessage);

    /// <summary>
    /// A change made by the user becomes the saved default for new timers; SyncTimers sets the
    /// field directly so that showing a timer's action does not overwrite this default.
    /// </summary>
    partial void OnEndActionChanged(TimerEndAction value)
    {
        OnPropertyChanged(nameof(EndActionLabel));
        _settings.Set("endAction", value);
    }

    // ---------------------------------------------------------------- Timer-Commands

    [RelayCommand]
    private void QuickStart(object minutes) =>
        StartTimer(null, TimeSpan.FromMinutes(Convert.ToInt32(minutes, CultureInfo.InvariantCulture)));

    /// <summary>
    /// Starts with the saved default end action, not EndAction as currently displayed.
    /// </summary>
    [RelayCommand]
    private void StartDraft() => StartTimer(null, Draft);

    /// <summary>„Pizza 12m" / „1h30" / „4:30" / „bis 14:15" → Voreingabe + Name.</summary>
    [RelayCommand]
    private void StartInput()
    {
        // The current time is passed so "bis HH:MM" input can be turned into a duration from now.
        var parsed = DurationParser.Parse(Input, DateTimeOffset.Now);
        if (parsed is null)
        {
            // On failure Input is kept so the user can correct it.
            InputHint = "Nicht verstanden – z. B. 10m, 1h30, 4:30, bis 14:15";
            return;
        }
        StartTimer(parsed.Name, parsed.Duration);
        Input = "";
        InputHint = "z. B. Pizza 12m · 1h30 · bis 14:15";
    }

    [RelayCommand]
    private void StartTemplate(TimerTemplate? t)
    {
        // A template keeps its own end action instead of the saved default.
        if (t is not null) StartTimer(t.Name, t.Duration, t.EndAction);
    }

    [RelayCommand]
    private void SaveTemplate()
    {
        // Takes the selected timer's name, duration and action; in input mode it builds the
        // template from the draft, a name made by TimerEngine.DefaultName and the displayed end
        // action.
        var current = SelectedTimer is null ? null : _timers.Get(SelectedTimer.Id);
        var template = current is not null
            ? new TimerTemplate(current.Name, current.Duration, current.EndAction)
            : new TimerTemplate(TimerEngine.DefaultName(Draft), Draft, EndAction);
        // Name and duration identify a duplicate; a template that differs only in end action is
        // not added. After adding, the oldest entries are removed until at most six remain.
        if (Templates.Any(x => x.Name == template.Name && x.Duration == template.Duration)) return;
        Templates.Add(template);
        while (Templates.Count > 6) Templates.RemoveAt(0);
        _settings.Set("templates", Templates.ToList());
    }

    [RelayCommand]
    private void RemoveTemplate(TimerTemplate? t)
    {
        if (t is null) return;
        Templates.Remove(t);
        _settings.Set("templates", Templates.ToList());
    }

    private void StartTimer(string? name, TimeSpan d, TimerEndAction? action = null)
    {
        // The engine returns null when it refuses a new timer; the hint assumes the only reason is
        // the limit of five.
        // Without an explicit action the saved default applies, not the action of the timer shown.
        var timer = _timers.Start(name ?? "", d, action ?? SavedEndAction);
        if (timer is null)
        {
            InputHint = "Höchstens 5 Timer gleichzeitig";
            return;
        }
        // The new timer becomes the selection and the timer tab is shown; the explicit sync
        // applies the new selection at once.
        _selectedTimerId = timer.Id;
        Tab = 0;
        SyncTimers();
    }

    [RelayCommand]
    private void ToggleSelected()
    {
        if (SelectedTimer is null) { StartDraft(); return; } // '▶ Start': Eingabefeld starten
        _timers.Toggle(SelectedTimer.Id);
    }

    [RelayCommand]
    private void AddMinutes(string? value)
    {
        // A missing or unparsable argument counts as one minute; negative values subtract, the
        // draft down to 5 s as with the wheel.
        var minutes = int.TryParse(value, out var parsed) ? parsed : 1;
        // Example: a draft of 00:30 plus "-1" gives -00:30, which is raised to 00:05; "5" on a
        // selected timer passes five minutes to the engine's Add.
        if (SelectedTimer is not null) _timers.Add(SelectedTimer.Id, TimeSpan.FromMinutes(minutes));
        else Draft = TimeSpan.FromTicks(Math.Max((Draft + TimeSpan.FromMinutes(minutes)).Ticks, TimeSpan.FromSeconds(5).Ticks));
    }

    [RelayCommand]
    private void RemoveSelected()
    {
        // In input mode "remove" resets the draft to five minutes instead of deleting anything.
        if (SelectedTimer is not null) _timers.Remove(SelectedTimer.Id);
        else Draft = TimeSpan.FromMinutes(5);
    }

    [RelayCommand] private void ResetSelected()
    {
        // Does nothing in input mode.
        if (SelectedTimer is not null) _timers.Reset(SelectedTimer.Id);
    }

    [RelayCommand]
    private void SelectTimer(TimerItemViewModel? item)
    {
        if (item is null) return;
        // The id is stored and the sync resolves it back to an item, so a timer removed in the
        // meantime falls back to the automatic choice.
        _selectedTimerId = item.Id;
        SyncTimers();
    }

    [RelayCommand]
    private void ToggleTimer(TimerItemViewModel? item)
    {
        if (item is not null) _timers.Toggle(item.Id);
    }

    [RelayCommand]
    private void RemoveTimer(TimerItemViewModel? item)
    {
        if (item is not null) _timers.Remove(item.Id);
    }

    [RelayCommand]
    private void NewTimer()
    {
        // SyncTimers skips its fallback for Guid.Empty, so the input mode stays even when timers
        // exist.
        _selectedTimerId = Guid.Empty; // Sentinel: kein Timer gewählt = Eingabemodus
        SyncTimers();
        RequestInputFocus();
    }

    [RelayCommand]
    private void CycleEndAction()
    {
        // If the current action is not in the table, FindIndex returns -1 and the cycle starts at
        // index 0. Example: Shutdown (index 5) → (5+1) % 6 = 0 → SoundAndMessage.
        var i = Array.FindIndex(EndActions, e => e.Action == EndAction);
        EndAction = EndActions[(i + 1) % EndActions.Length].Action;
        // Setting EndAction also saves it as the default through OnEndActionChanged, and a
        // selected timer gets the new action too.
        if (SelectedTimer is not null) _timers.SetEndAction(SelectedTimer.Id, EndAction);
    }

    /// <summary>Mausrad im Sollfeld: Minuten in 1-min-, Sekunden in 5-s-Schritten;
    /// Untergrenze 5 s, Obergrenze 10 h.</summary>
    public void WheelDraft(bool minutes, int delta)
    {
        // The wheel only edits the draft; while a timer is selected it does nothing.
        if (SelectedTimer is not null) return;
        var step = minutes
            ? TimeSpan.FromMinutes(1)
            : TimeSpan.FromSeconds(5);
        // Only the sign of delta counts: any positive value adds one step, and zero or a negative
        // value subtracts one.
        var next = Draft + (delta > 0 ? step : -step);
        if (next < TimeSpan.FromSeconds(5)) next = TimeSpan.FromSeconds(5);
        if (next > TimeSpan.FromHours(10)) next = TimeSpan.FromHours(10);
        Draft = next;
    }

    /// <summary>Mausrad über der Countdown-Liste: wie im Minutenfeld.</summary>
    [RelayCommand]
    private void WheelInput(int delta) => WheelDraft(minutes: true, delta);

    /// <summary>Großanzeige kompakt: „00:54", unter einer Stunde ohne Stundenziffer.</summary>
    public static string FormatCountdown(TimeSpan t)
    {
        // Aufrunden auf volle Sekunden; die kleine Toleranz fängt Rundungsreste ab.
        var total = (long)Math.Ceiling(t.TotalSeconds - 0.0005);
        // Example: 53.2 s → Ceiling(53.1995) = 54 → "00:54"; 3725 s → "1:02:05"; values at or
        // below zero give "00:00".
        if (total < 0) total = 0;
        var s = TimeSpan.FromSeconds(total);
        return s.TotalHours >= 1 ? $"{(int)s.TotalHours}:{s.Minutes:00}:{s.Seconds:00}"
                                 : $"{s.Minutes:00}:{s.Seconds:00}";
    }

    /// <summary>
    /// Rebuilds the timer list and selection from the engine and then updates every derived
    /// display. Called from the engine's Changed event and after selection commands.
    /// </summary>
    private void SyncTimers()
    {
        var model = _timers.Timers;
        // Re-selects only when the id is null or its timer is gone, preferring the timer the
        // engine reports as soonest and otherwise the first one; the Guid.Empty input mode is
        // kept.
        if (_selectedTimerId != Guid.Empty
            && (_selectedTimerId is not { } sel || model.All(t => t.Id != sel)))
        {
            _selectedTimerId = _timers.Soonest?.Id ?? model.FirstOrDefault()?.Id;
        }
        // Runs backwards so RemoveAt does not shift the items still to be checked.
        for (var i = Timers.Count - 1; i >= 0; i--)
            if (model.All(t => t.Id != Timers[i].Id)) Timers.RemoveAt(i);
        foreach (var t in model)
            if (Timers.All(x => x.Id != t.Id)) Timers.Add(new TimerItemViewModel(t.Id));
        // Guid.Empty and null match no item, so SelectedTimer becomes null and the view shows
        // input mode.
        SelectedTimer = Timers.FirstOrDefault(x => _selectedTimerId is { } id && x.Id == id);
        foreach (var t in Timers) t.IsSelected = t == SelectedTimer;
        HasTimer = SelectedTimer is not null;

        // The count shown is the engine's ActiveCount out of MaxTimers.
        TimerCountText = _timers.ActiveCount == 0
            ? "Keine laufenden Timer"
            : $"{_timers.ActiveCount} von {TimerEngine.MaxTimers}";

        // Input mode shows the saved default again instead of the last timer's action.
        var shown = SelectedTimer is not null && _timers.Get(SelectedTimer.Id) is { } selected
            ? selected.EndAction
            : SavedEndAction;
        // The engine is read again here because the selected item may refer to a timer that no
        // longer exists.
        if (shown != EndAction)
        {
            // Notifications are raised by hand because writing the field bypasses the generated
            // setter, which would also persist the shown action as the new default.
            _endAction = shown; // per Uhr gesetzt – ohne Schreib-zurück
            OnPropertyChanged(nameof(EndAction));
            OnPropertyChanged(nameof(EndActionLabel));
        }
        UpdateTileMode();
        RefreshTimes();
    }

    // ---------------------------------------------------------------- Stoppuhr-Commands

    public Guid? SelectedStopwatchId => _selectedStopwatchId;

    /// <summary>Start/Stop der aktiven Uhr (legt bei Bedarf Stoppuhr 1 an).</summary>
    [RelayCommand]
    private void ToggleStopwatch()
    {
        // A first press with no stopwatch creates one, so start/stop always has something to act
        // on when the engine allows it.
        var id = EnsureStopwatch();
        if (id is { } realId) _stopwatches.Toggle(realId);
    }

    [RelayCommand]
    private void LapStopwatch()
    {
        if (_selectedStopwatchId is { } id) _stopwatches.Lap(id);
    }

    [RelayCommand]
    private void ResetStopwatch()
    {
        if (_selectedStopwatchId is { } id) _stopwatches.Reset(id);
    }

    [RelayCommand]
    private void AddStopwatch()
    {
        // When the engine refuses another stopwatch, Add returns null and the selection stays as
        // it was.
        var added = _stopwatches.Add();
        if (added is not null) _selectedStopwatchId = added.Id;
        SyncStopwatches();
    }

    [RelayCommand]
    private void SelectStopwatch(StopwatchChipViewModel? chip)
    {
        if (chip is null) return;
        _selectedStopwatchId = chip.Id;
        SyncStopwatches();
    }

    [RelayCommand]
    private void RemoveStopwatch()
    {
        if (_selectedStopwatchId is not { } id) return;
        _stopwatches.Remove(id);
        // Clearing the id makes SyncStopwatches pick a running stopwatch first, otherwise the
        // first one.
        _selectedStopwatchId = null;
        SyncStopwatches();
    }

    [RelayCommand]
    private void CopyLapsCsv()
    {
        if (_selectedStopwatchId is not { } id || _stopwatches.Get(id) is not { } sw) return;
        // Clipboard errors are swallowed, so a failed copy has no visible effect.
        try { Clipboard.SetText(StopwatchEngine.ToCsv(sw)); } catch { }
    }

    /// <summary>Zeit buchen: Name, Dauer, Stunden (deutsches Zahlenformat) und Datum
    /// tabgetrennt in die Zwischenablage kopieren.</summary>
    [RelayCommand]
    private void BookTime()
    {
        if (_selectedStopwatchId is not { } id || _stopwatches.Get(id) is not { } sw) return;
        // Example: 1 h 30 min elapsed gives "1,50 h" with the German culture; the date is the
        // local date at the time of copying.
        var elapsed = _stopwatches.Elapsed(id);
        var stamp = $"{sw.Name}\t{StopwatchEngine.Format(elapsed, true, 0)}\t" +
                    $"{elapsed.TotalHours.ToString("0.00", De)} h\t{DateTime.Now:dd.MM.yyyy}";
        try { Clipboard.SetText(stamp); } catch { }
    }

    /// <summary>Sichert eine aktive Uhr und liefert deren Id (oder null).</summary>
    public Guid? EnsureStopwatch()
    {
        // An existing selected stopwatch is returned unchanged; otherwise the first stopwatch is
        // taken, and only when the list is empty is a new one added.
        if (_selectedStopwatchId is { } id && _stopwatches.Get(id) is not null)
            return id;
        // When the engine refuses to add, sw is null and the method returns null.
        var sw = _stopwatches.Stopwatches.FirstOrDefault() ?? _stopwatches.Add();
        _selectedStopwatchId = sw?.Id;
        SyncStopwatches();
        return _selectedStopwatchId;
    }

    private void SyncStopwatches()
    {
        var model = _stopwatches.Stopwatches;
        // Unlike the timers, there is no input mode here: a missing or stale id always leads to an
        // automatic choice.
        if (_selectedStopwatchId is not { } sid
            || model.All(s => s.Id != sid))
        {
            _selectedStopwatchId = model.FirstOrDefault(s => _stopwatches.IsRunning(s.Id))?.Id
                ?? model.FirstOrDefault()?.Id;
        }

        // Chips are rebuilt from scratch on every sync, so the view gets new objects each time.
        Stopwatches.Clear();
        foreach (var sw in model)
            Stopwatches.Add(new StopwatchChipViewModel(sw.Id)
            {
                Name = sw.Name,
                IsSelected = sw.Id == _selectedStopwatchId,
                IsRunning = _stopwatches.IsRunning(sw.Id)
            });
        // Compared with MaxStopwatches so the add button disables at the limit.
        CanAddStopwatch = model.Count < StopwatchEngine.MaxStopwatches;

        var selected = _selectedStopwatchId is { } selectedId ? _stopwatches.Get(selectedId) : null;
        // With no stopwatch at all, the generic name "Stoppuhr" is shown.
        StopwatchName = selected?.Name ?? "Stoppuhr";
        StopwatchRunning = selected is not null && _stopwatches.IsRunning(selected.Id);

        Laps.Clear();
        // Fastest and slowest are marked only when there are at least two laps, since with one lap
        // it would be both.
        if (selected is not null && selected.Laps.Count > 0)
        {
            var fastest = selected.Laps.MinBy(l => l.LapTime);
            var slowest = selected.Laps.MaxBy(l => l.LapTime);
            // The laps are listed in reverse order, so the newest lap appears first; the numbers
            // and times stay as stored.
            foreach (var lap in Enumerable.Reverse(selected.Laps)) // neueste oben
                Laps.Add(new LapViewModel
                {
                    Number = lap.Number,
                    LapTime = StopwatchEngine.Format(lap.LapTime, false, 2),
                    TotalTime = StopwatchEngine.Format(lap.TotalTime, false, 2),
                    IsFastest = selected.Laps.Count > 1 && lap == fastest,
                    IsSlowest = selected.Laps.Count > 1 && lap == slowest
                });
        }
        RefreshTimes();
    }

    /// <summary>1 s-Tick: Restzeit je Timer + Bänder + Großanzeigen.</summary>
    public void RefreshTimes()
    {
        // Updates existing items in place instead of rebuilding them, which keeps the list and its
        // selection stable during the per-second refresh.
        foreach (var item in Timers)
        {
            var t = _timers.Get(item.Id);
            if (t is null) continue;
            item.Name = t.Name;
            // A finished timer shows a fixed "00:00" instead of a formatted remaining time.
            item.Time = t.State == TimerState.Finished
                ? "00:00"
                : FormatCountdown(_timers.Remaining(t));
            item.Progress = _timers.RemainingFraction(t);
            item.IsRunning = t.State == TimerState.Running;
            item.IsFinished = t.State == TimerState.Finished;
        }

        if (_selectedStopwatchId is { } sid)
        {
            var e = _stopwatches.Elapsed(sid);
            StopwatchMain = StopwatchEngine.Format(e, false, 0);
            // Hundredths are the millisecond part divided by ten: 1234 ms → 234 → 23 → ",23".
            StopwatchFraction = "," + (e.Milliseconds / 10).ToString("00");
        }
        else
        {
            StopwatchMain = "00:00";
            StopwatchFraction = ",00";
        }
    }
}
