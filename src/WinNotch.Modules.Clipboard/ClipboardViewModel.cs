/*
 * Holds the clipboard panel's list, search text, filter and selection, and rebuilds the visible
 * list from the module's history whenever Refresh runs. Item view models are cached by entry id,
 * so an entry keeps the same view model (and any loaded thumbnail) across rebuilds until its id
 * leaves the history. Changing Search or Filter calls Refresh through the generated change hooks,
 * and the selection hook keeps each item's IsSelected flag in step. Commands act on the item
 * passed in, or on Selected when none is given.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WinNotch.Modules.Clipboard;

/// <summary>Zustand des Clipboard-Panels: Liste, Suchfeld und die Aktionen aufs Blatt.</summary>
public sealed partial class ClipboardViewModel : ObservableObject
{
    private readonly ClipboardModule _module;
    /// <summary>
    /// Shared by Refresh and Latest, so both hand out the same instance for a given entry id.
    /// </summary>
    private readonly Dictionary<Guid, ClipItemViewModel> _cache = new();

    public ObservableCollection<ClipItemViewModel> Items { get; } = new();

    [ObservableProperty] private string _search = "";
    /// <summary>
    /// Refresh casts this int back to ClipFilter before passing it to the history filter.
    /// </summary>
    [ObservableProperty] private int _filter;            // ClipFilter
    [ObservableProperty] private ClipItemViewModel? _selected;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isPaused;
    [ObservableProperty] private string _countText = "";
    [ObservableProperty] private bool _isEmpty = true;
    [ObservableProperty] private string _emptyText = "";

    /// <summary>Von der View gehört: Suchfeld auf die Tastatur holen.</summary>
    public event EventHandler? FocusSearchRequested;
    public void RequestSearchFocus() => FocusSearchRequested?.Invoke(this, EventArgs.Empty);

    public ClipboardViewModel(ClipboardModule module) => _module = module;

    // Änderungen am Verlauf → Blatt neu aufbauen
    public void Refresh()
    {
        var h = _module.History;
        var entries = h.Filter(Search, (ClipFilter)Filter).ToList();
        // The id is taken before Items is cleared, so the same entry can be selected again after
        // the rebuild.
        var keepSelected = Selected?.Id;

        // ViewModels gibt's nur zu lebenden Einträgen.
        var alive = h.Items.Select(e => e.Id).ToHashSet();
        // Pruning checks the whole history, not the filtered list, so entries hidden by the search
        // keep their view models; ToList copies the keys first because removing while enumerating
        // the dictionary would throw.
        foreach (var id in _cache.Keys.Where(k => !alive.Contains(k)).ToList())
            _cache.Remove(id);

        Items.Clear();
        int shortcut = 0;
        foreach (var e in entries)
        {
            // Gibt es zu diesem Eintrag schon ein ViewModel?
            // Sonst neu bauen; hat sich der Eintrag geändert, nachziehen.
            if (!_cache.TryGetValue(e.Id, out var vm)) _cache[e.Id] = vm = new(e);
            else if (!ReferenceEquals(vm.Entry, e))    vm.Update(e);
            else vm.RefreshAgo(DateTime.UtcNow);

            // Kurzwahl 1–9 neu zuweisen, ab 10 gibt es keine.
            vm.Shortcut = ++shortcut <= 9 ? shortcut.ToString() : "";
            // A thumbnail is requested only while the view model still has none.
            if (vm.IsImage && vm.Thumbnail is null)
                _module.LoadThumbnail(vm);

            Items.Add(vm);
        }
        // If the old selection is filtered out or gone, the first item is selected instead; an
        // empty list leaves it null.
        Selected = Items.FirstOrDefault(i => i.Id == keepSelected) ?? Items.FirstOrDefault();
        int total = h.Items.Count;
        // Counts the whole history, not the filtered view: 3 matches out of 10 entries still shows
        // "10 Einträge".
        CountText = total == 1 ? "1 Eintrag" : $"{total} Einträge";
        // Leerer Verlauf und leere Suche sind zwei Dinge:
        // „kommt irgendwann“ gegen „gibt's nicht“.
        IsEmpty = Items.Count == 0;
        EmptyText = total == 0
            ? (IsPaused
                ? "Aufzeichnung pausiert"
                : "Noch nichts kopiert – alles, was du mit Strg+C kopierst, landet hier.")
            : "Nichts gefunden";
    }

    /// <summary>Die ersten <paramref name="count"/> Einträge, ungepinnte vor gepinnten.</summary>
    public IEnumerable<ClipItemViewModel> Latest(int count)
        => _module.History.Items.Where(e => !e.Pinned).Concat(_module.History.Items.Where(e => e.Pinned))
            .Take(count)
            // Auch vom Filter ausgeblendete Einträge bekommen ein ViewModel.
            .Select(e => _cache.TryGetValue(e.Id, out var vm) ? vm : _cache[e.Id] = new(e));

    public void MoveSelection(int delta)
    {
        if (Items.Count == 0) return;
        // With no selection i is -1, so delta 1 selects index 0; at index 4 of 5 items, delta 1
        // clamps and stays at 4.
        var i = Selected != null ? Items.IndexOf(Selected) : -1;
        Selected = Items[Math.Clamp(i + delta, 0, Items.Count - 1)];
    }

    // --- Befehle aus dem Verlauf ---
    [RelayCommand] private void Paste(ClipItemViewModel? item) => _module.Use(item ?? Selected, paste: true);
    [RelayCommand] private void CopyOnly(ClipItemViewModel? item) => _module.Use(item ?? Selected, paste: false);
    [RelayCommand] private void PastePlain(ClipItemViewModel? item) => _module.Use(item ?? Selected, paste: true, plainText: true);
    [RelayCommand] private void TogglePin(ClipItemViewModel? item)
    {
        var vm = item ?? Selected;
        // Only flips the flag in the history; the list shows the change once Refresh runs again.
        if (vm != null) _module.History.SetPinned(vm.Id, !vm.IsPinned);
    }
    [RelayCommand] private void Remove(ClipItemViewModel? item)
    {
        var vm = item ?? Selected;
        if (vm != null) _module.History.Remove(vm.Id);
    }
    [RelayCommand] private void OpenLink(ClipItemViewModel? item) => _module.OpenLink(item ?? Selected);
    [RelayCommand] private void ShowFiles(ClipItemViewModel? item) => _module.ShowFiles(item ?? Selected);
    /// <summary>
    /// Pinned entries are kept.
    /// </summary>
    [RelayCommand] private void ClearAll() => _module.History.Clear(keepPinned: true);
    [RelayCommand] private void TogglePause() => IsPaused = !IsPaused;
    [RelayCommand] private void OpenPanel() => _module.OpenPanel(false);

    partial void OnSearchChanged(string value) => Refresh();
    partial void OnFilterChanged(int value) => Refresh();
    partial void OnSelectedChanged(ClipItemViewModel? oldValue, ClipItemViewModel? newValue)
    {
        // The old item is cleared before the new one is marked, so at most these two flags change.
        if (oldValue != null) oldValue.IsSelected = false;
        if (newValue != null) newValue.IsSelected = true;
    }
    /// <summary>
    /// The pause state is passed on to the module.
    /// </summary>
    partial void OnIsPausedChanged(bool value) => _module.SetPaused(value);
}
