using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WinNotch.Core;

namespace WinNotch.Modules.Dashboard;

/// <summary>
/// Holds the arranged widgets and the edit flow: pencil →
/// done/picker/reset. DashboardModule updates the catalog and mounts the
/// views; this view model owns only the layout.
/// </summary>
public sealed partial class DashboardViewModel : ObservableObject
{
    private readonly DashboardModule _module;
    private readonly ObservableCollection<WidgetEntry> _layout = new();

    public ObservableCollection<WidgetEntry> Layout => _layout;
    public ObservableCollection<WidgetOption> Options { get; } = new();

    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isPicking;
    [ObservableProperty] private int _page;

    public DashboardViewModel(DashboardModule module) => _module = module;

    /// <summary>Raised on every layout or mode change so the module mounts the
    /// hosts again — the pencil recolors all tiles, that means a rebuild.</summary>
    public event EventHandler? LayoutChanged;

    partial void OnIsEditingChanged(bool value)
    {
        // Leaving edit mode also closes the picker, so it never stays open outside editing.
        if (!value) IsPicking = false;
        LayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand] private void Edit() => IsEditing = true;
    [RelayCommand] private void Done() => IsEditing = false;

    [RelayCommand]
    private void OpenPicker()
    {
        // Refresh the catalog before the picker shows it.
        _module.RefreshOptions();
        IsEditing = true;
        IsPicking = true;
    }

    [RelayCommand] private void ClosePicker() => IsPicking = false;

    public void Add(WidgetOption option, WidgetSize size)
    {
        _layout.Add(new WidgetEntry(option.Key, size));
        IsPicking = false;
        Commit();
        var placements = WidgetLayout.Pack(_layout.Select(e => e.Size).ToList());
        // Add appends, so the new entry is last and its page comes from the last packed placement;
        // the layout is never empty here.
        Page = placements[^1].Page;                           // land on the new widget
    }

    public void Remove(WidgetEntry entry)
    {
        var i = Find(entry);
        if (i < 0) return;
        _layout.RemoveAt(i);
        Commit();
    }

    public void Resize(WidgetEntry entry, WidgetSize size)
    {
        var i = Find(entry);
        // An unchanged size returns early, with no save or rebuild.
        if (i < 0 || entry.Size == size) return;
        // with creates a new record, so the caller's old reference no longer matches Find.
        _layout[i] = entry with { Size = size };
        Commit();
    }

    /// <summary>Drag & drop: the dragged widget takes the target's grid position.</summary>
    public void Move(WidgetEntry entry, WidgetEntry target)
    {
        var from = Find(entry);
        var to = Find(target);
        if (from < 0 || to < 0 || from == to) return;
        _layout.Move(from, to);
        Commit();
    }

    public void Shift(WidgetEntry entry, int delta)
    {
        var i = Find(entry);
        var to = i + delta;
        // Out of range is ignored, not clamped: delta -1 on the first widget does nothing.
        if (i < 0 || to < 0 || to >= _layout.Count) return;
        _layout.Move(i, to);
        Commit();
    }

    /// <summary>
    /// Reference match, because records compare by value: two placed widgets with the same key and
    /// size would be equal, and IndexOf could pick the wrong one.
    /// </summary>
    private int Find(WidgetEntry e)
    {
        for (var i = 0; i < _layout.Count; i++)
            if (ReferenceEquals(_layout[i], e)) return i;
        return -1;
    }

    [RelayCommand]
    private void ResetLayout()
    {
        _layout.Clear();
        foreach (var e in _module.DefaultLayout()) _layout.Add(e);
        // Back to the first page, since the default set may not reach the current one.
        Page = 0;
        Commit();
    }

    /// <summary>Save and tell the module to mount the hosts again.</summary>
    private void Commit()
    {
        // Save before raising LayoutChanged.
        _module.Save();
        LayoutChanged?.Invoke(this, EventArgs.Empty);
    }
}
