/*
 * A shelf for files, folders, links and text: ShelfModule owns the entries, saves them under the
 * "items" settings key and sends drops, pastes and drags through Drop, ItemsFrom and CreateData.
 * ShelfViewModel holds the observable entries with status and summary text, and turns its relay
 * commands into calls on the module. ShelfWidget is a tile that rebuilds its icon grid on every
 * change to the item collection, puts drops into the shelf, and starts a drag-out once the pointer
 * has moved 6 units. CreateData clears _backOnShelf before each drag-out and a drop on the shelf
 * sets it, so Handed keeps items that were dragged back onto the shelf instead of removing them.
 * InitializeAsync must run first, because _ctx and _vm are only assigned there.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WinNotch.Core;
using WinNotch.Modules.Launcher;

namespace WinNotch.Modules.Shelf;

/// <summary>
/// Selects the branch in ShelfModule.Drop: Share passes the items to the share service, Launcher
/// passes the raw data to the launcher module, and Shelf and None both fall to the default branch
/// that adds entries to the shelf.
/// </summary>
public enum DropZone { None, Shelf, Share, Launcher }

/// <summary>
/// Kachel der Ablage: zeigt die abgelegten Einträge als Symbole, nimmt Drops an
/// und lässt die Einträge per Ziehen an andere Anwendungen weitergeben.
/// </summary>
public sealed class ShelfWidget : ContentControl
{
    private readonly ShelfViewModel _vm;
    private readonly ShelfModule _module;
    private readonly UniformGrid _grid;
    /// <summary>
    /// Grid size in cells; the product caps how many entries the tile draws, e.g. 4×3 shows the
    /// first 12 items and draws no cells for later ones.
    /// </summary>
    private readonly int _cols, _rows;
    private readonly TextBlock _empty;

    public ShelfWidget(ShelfViewModel vm, ShelfModule module, WidgetSize size)
    {
        _vm = vm;
        _module = module;
        (_cols, _rows) = size switch
        {
            WidgetSize.Small => (2, 2),
            WidgetSize.Large => (5, 2),
            _ => (4, 3),
        };
        Focusable = false;
        AllowDrop = true;

        // Kopf: Klick öffnet das große Panel.
        var head = new Button
        {
            Style = (Style)Application.Current.FindResource("Btn.Base"),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
            Command = vm.OpenPanelCommand,
            ToolTip = "Ablage öffnen (Strg+Alt+D)",
            Content = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = "\uE7B8", Style = (Style)Application.Current.FindResource("T.Icon"),
                        FontSize = 11, Foreground = (Brush)Application.Current.FindResource("Brush.Teal") },
                    new TextBlock { Text = "ABLAGE", Style = (Style)Application.Current.FindResource("T.Caption"),
                        Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center },
                },
            },
            Margin = new Thickness(0, 0, 0, 6),
        };

        // Kachel-Gitter der Dateien.
        _grid = new UniformGrid { Columns = _cols, Rows = _rows, VerticalAlignment = VerticalAlignment.Top };
        _empty = new TextBlock
        {
            Text = "Dateien hierher ziehen",
            Style = (Style)Application.Current.FindResource("T.Dim"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        };

        var stack = new DockPanel();
        DockPanel.SetDock(head, System.Windows.Controls.Dock.Top);
        stack.Children.Add(head);
        // The grid and the empty hint share one Grid cell and overlap; Build collapses the hint
        // whenever there are entries.
        var body = new Grid();
        body.Children.Add(_grid);
        body.Children.Add(_empty);
        stack.Children.Add(body);

        var card = new Border
        {
            Style = (Style)Application.Current.FindResource("Tile"),
            Padding = new Thickness(12, 10, 12, 8),
            Child = stack,
        };
        Content = card;

        // Drop auf die Kachel: in die Ablage legen.
        DragOver += (_, e) =>
        {
            // Only formats that CanAccept recognises get the Copy effect; anything else gets None,
            // so the cursor shows that dropping is not allowed.
            e.Effects = ShelfModule.CanAccept(e.Data) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        Drop += (_, e) =>
        {
            // Drops on the tile always go to the shelf zone and the result is ignored; that branch
            // sets _backOnShelf, which keeps a tile that was dragged out and dropped back here.
            if (ShelfModule.CanAccept(e.Data)) _module.Drop(e.Data, DropZone.Shelf);
            e.Handled = true;
        };

        vm.Items.CollectionChanged += OnChanged;
        // Detaching on Unloaded stops the shared collection from calling into a tile that is no
        // longer shown.
        Unloaded += (_, _) => vm.Items.CollectionChanged -= OnChanged;
        Loaded += (_, _) =>
        {
            // Detaching before attaching keeps repeated Loaded events from adding a second
            // handler, and the rebuild picks up changes made while the tile was unloaded.
            vm.Items.CollectionChanged -= OnChanged;
            vm.Items.CollectionChanged += OnChanged;
            Build();
        };
        Build();
    }

    private void OnChanged(object? sender, NotifyCollectionChangedEventArgs e) => Build();

    /// <summary>
    /// Throws away every cell and creates new ones from the current Items, so any collection change
    /// rebuilds at most _cols*_rows cells.
    /// </summary>
    private void Build()
    {
        _grid.Children.Clear();
        _empty.Visibility = _vm.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var item in _vm.Items.Take(_cols * _rows))
        {
            var icon = new System.Windows.Controls.Image { Stretch = System.Windows.Media.Stretch.Uniform };
            // The binding lets the icon that LoadIcon assigns later show up without a rebuild; the
            // image is added after the glyph, so it draws on top once it arrives.
            icon.SetBinding(System.Windows.Controls.Image.SourceProperty, new Binding("Icon") { Source = item });
            RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
            var cell = new Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                CornerRadius = new CornerRadius(8), Padding = new Thickness(2),
                ToolTip = $"{item.Name}\nZiehen zum Teilen · Doppelklick öffnet",
                Child = new Grid
                {
                    Width = 34, Height = 34,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = item.Glyph, Style = (Style)Application.Current.FindResource("T.Icon"),
                            FontSize = 17, Foreground = (Brush)Application.Current.FindResource("Brush.TextDim"),
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        icon,
                    },
                },
            };
            // Per-iteration copy that the mouse handlers of this cell refer to.
            var captured = item;
            cell.PreviewMouseLeftButtonDown += (_, e) =>
            {
                // Stores the press position in the one _downAt field that all cells share; a
                // second click within the double-click time opens the entry.
                _downAt = e.GetPosition(this);
                if (e.ClickCount == 2) _vm.OpenCommand.Execute(captured);
            };
            cell.PreviewMouseMove += (_, e) =>
            {
                if (e.LeftButton != MouseButtonState.Pressed) return;
                var delta = e.GetPosition(this) - _downAt;
                // The drag only starts once either axis has moved 6 units or more, e.g. a delta of
                // (5,4) stays a click and (6,0) starts a drag.
                if (Math.Abs(delta.X) < 6 && Math.Abs(delta.Y) < 6) return;
                var it = new[] { captured.Item };
                // DoDragDrop blocks until the drop finishes; any effect other than None means a
                // target accepted it, and Handed then removes the entry unless it landed back on
                // the shelf.
                var eff = System.Windows.DragDrop.DoDragDrop(cell, _module.CreateData(it),
                    DragDropEffects.Copy | DragDropEffects.Link);
                if (eff != DragDropEffects.None) _module.Handed(it);
            };
            _grid.Children.Add(cell);
        }
    }

    /// <summary>
    /// Press position relative to the widget, written on mouse down and read by the move handler of
    /// whichever cell is being dragged.
    /// </summary>
    private System.Windows.Point _downAt;
}

public sealed partial class ShelfViewModel : ObservableObject
{
    private readonly ShelfModule _module;

    /// <summary>
    /// Generated toolkit properties for the panel view; CreateExpandedView refreshes
    /// LauncherAvailable each time the view is requested.
    /// </summary>
    [ObservableProperty] private bool _isDragging;
    [ObservableProperty] private DropZone _hotZone = DropZone.None;
    [ObservableProperty] private bool _launcherAvailable;

    /// <summary>
    /// Kept in insertion order because Add always appends; both the tile and the panel display this
    /// one collection.
    /// </summary>
    public ObservableCollection<ShelfItemViewModel> Items { get; } = new();

    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isEmpty = true;
    [ObservableProperty] private string _summary = "";

    public ShelfViewModel(ShelfModule module) => _module = module;

    /// <summary>
    /// Returns the selected entries if there are any, otherwise every entry, as a snapshot list;
    /// with no entries it is empty.
    /// </summary>
    public IReadOnlyList<ShelfItemViewModel> Selection =>
        Items.Any(i => i.IsSelected) ? Items.Where(i => i.IsSelected).ToList() : Items.ToList();

    /// <summary>Was der Aktionsknopf betreffen wird (alle oder nur die Auswahl) — am Knopf sichtbar.</summary>
    public string ActionScope => Items.Any(i => i.IsSelected)
        ? $"{Items.Count(i => i.IsSelected)} ausgewählt"
        : "alle";

    /// <summary>
    /// Builds the summary from counts, e.g. 2 files and 1 text give "2 Dateien · 1 Text/Link", and
    /// a count of zero adds no part; every entry that is not text counts as a file.
    /// </summary>
    public void UpdateSummary()
    {
        IsEmpty = Items.Count == 0;
        var files = Items.Count(i => !i.IsText);
        var texts = Items.Count - files;
        Summary = Items.Count == 0 ? "" : string.Join(" · ", new[]
        {
            files == 1 ? "1 Datei" : files > 1 ? $"{files} Dateien" : null,
            texts == 1 ? "1 Text/Link" : texts > 1 ? $"{texts} Texte/Links" : null,
        }.Where(s => s != null));
        // ActionScope is computed and raises no change notification of its own, so it is raised
        // here and in ToggleSelect.
        OnPropertyChanged(nameof(ActionScope));
    }

    [RelayCommand]
    private void ToggleSelect(ShelfItemViewModel? i)
    {
        if (i == null) return;
        i.IsSelected = !i.IsSelected;
        OnPropertyChanged(nameof(ActionScope));
    }

    /// <summary>
    /// The [RelayCommand] attributes generate OpenCommand and the other commands; each command that
    /// takes an entry ignores a null parameter.
    /// </summary>
    [RelayCommand] private void Open(ShelfItemViewModel? i) { if (i != null) _module.Open(i.Item); }
    [RelayCommand] private void Reveal(ShelfItemViewModel? i) { if (i != null) _module.Reveal(i.Item); }
    [RelayCommand] private void Remove(ShelfItemViewModel? i) { if (i != null) _module.Remove(new[] { i.Item }); }
    /// <summary>
    /// Share, Copy and RemoveSelection act on Selection, meaning the selected entries or all
    /// entries when nothing is selected.
    /// </summary>
    [RelayCommand] private void Share() => _module.Share(Selection.Select(i => i.Item).ToList());
    [RelayCommand] private void Copy() => _module.Copy(Selection.Select(i => i.Item).ToList());
    [RelayCommand] private void RemoveSelection() => _module.Remove(Selection.Select(i => i.Item).ToList());
    [RelayCommand] private void Paste() => _module.PasteFromClipboard();
    [RelayCommand] private void OpenPanel() => _module.OpenPanel();
}

/// <summary>
/// Die Ablage: parkt Dateien, Ordner, Links und Texte, gibt sie per Ziehen, Kopieren oder Teilen
/// weiter und reicht Drops an den Starter. Die Einträge überleben Neustarts (shelf.items.json).
/// </summary>
public sealed class ShelfModule : INotchModule, IWidgetProvider, IVisibilityAware
{
    /// <summary>
    /// Clipboard format name for URLs; CanAccept checks for it and ItemsFrom decodes it.
    /// </summary>
    private const string UrlFormat = "UniformResourceLocatorW";
    private readonly ShareService _share = new();
    /// <summary>
    /// Assigned in InitializeAsync; members that use it before then would fail.
    /// </summary>
    private IModuleContext _ctx = null!;
    private ShelfViewModel _vm = null!;
    // One view for the module's life: the view subscribes to the view model and never lets go.
    private ShelfView? _view;

    /// <summary>
    /// Set when a drop lands on the shelf itself. CreateData clears it before every drag-out, so a
    /// tile dragged back onto the shelf counts as kept, not as handed over.
    /// </summary>
    private bool _backOnShelf;

    public string Id => "shelf";
    public string DisplayName => "Ablage";
    public string IconGlyph => "\uE7B8";
    public int DefaultOrder => 40;

    /// <summary>The launcher module, when the app loaded one (drop zone "Starten").</summary>
    private LauncherModule? Launcher => _ctx.Host.Modules.OfType<LauncherModule>().FirstOrDefault();

    /// <summary>
    /// Restores the saved entries (a missing value gives an empty list) through Add so their icons
    /// load, then updates the summary once and registers the hotkey.
    /// </summary>
    public Task InitializeAsync(IModuleContext context, CancellationToken ct)
    {
        _ctx = context;
        _vm = new ShelfViewModel(this);
        foreach (var item in context.Settings.LoadData<List<ShelfItem>>("items") ?? new())
            Add(item);
        _vm.UpdateSummary();
        context.Hotkeys.Register("shelf.open", "Ablage öffnen", "Ctrl+Alt+D", OpenPanel);
        return Task.CompletedTask;
    }

    public Task ShutdownAsync() => Task.CompletedTask;

    public FrameworkElement? CreateExpandedView()
    {
        _vm.LauncherAvailable = Launcher is not null;
        // The view is created once and reused; later calls only refresh LauncherAvailable.
        return _view ??= new ShelfView(_vm, this);
    }

    public FrameworkElement? CreateDashboardTile() => null;

    public FrameworkElement? CreateSettingsView() => null;

    public IEnumerable<WidgetDescriptor> Widgets =>
    [
        new("shelf", "Ablage", "\uE7B8", [WidgetSize.Small, WidgetSize.Medium, WidgetSize.Large]),
    ];

    /// <summary>
    /// widgetId is not used; each call creates a new tile bound to the same shared view model.
    /// </summary>
    public FrameworkElement? CreateWidget(string widgetId, WidgetSize size) => new ShelfWidget(_vm, this, size);

    /// <summary>Files may have been moved or deleted while the notch was closed.</summary>
    public void OnShown()
    {
        // Lets each entry recheck its file, because it may have changed while hidden.
        foreach (var i in _vm.Items) i.Refresh();
    }

    public void OnHidden() { }

    /// <summary>Files, URLs or text. Runs on every DragOver: cheap, and never throws.</summary>
    public static bool CanAccept(IDataObject data)
    {
        try
        {
            // Any one of file drop, URL or Unicode text is enough; a data object that throws while
            // being queried counts as not acceptable.
            return data.GetDataPresent(DataFormats.FileDrop) || data.GetDataPresent(UrlFormat)
                || data.GetDataPresent(DataFormats.UnicodeText);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>False when the launcher took none of the data, so the drag leaves it where it was.</summary>
    public bool Drop(IDataObject data, DropZone zone)
    {
        try
        {
            switch (zone)
            {
                case DropZone.Share:
                    Share(ItemsFrom(data));
                    break;
                case DropZone.Launcher:
                    // Without a loaded launcher the switch falls through and Drop returns true.
                    if (Launcher is { } launcher)
                    {
                        // The drop counts as taken only when the launcher reports at least one
                        // added entry.
                        var taken = launcher.AddFromDrop(data) > 0;
                        _vm.Status = taken ? "An den Starter übergeben" : "Vom Starter nicht übernommen";
                        return taken;
                    }
                    break;
                default:
                    // Set before adding, even if every item is a duplicate, so a drag-out that
                    // returns to the shelf still counts as kept.
                    _backOnShelf = true;
                    var added = 0;
                    foreach (var item in ItemsFrom(data))
                    {
                        // Items that SameAs matches to an existing entry are skipped and not
                        // counted.
                        if (_vm.Items.Any(i => i.Item.SameAs(item))) continue;
                        Add(item);
                        added++;
                    }
                    // Saves even when nothing was added, which also refreshes the summary.
                    Save();
                    _vm.Status = added switch
                    {
                        0 => "Schon in der Ablage",
                        1 => "1 Eintrag abgelegt",
                        _ => $"{added} Einträge abgelegt",
                    };
                    break;
            }
        }
        catch (Exception ex)
        {
            // Data from other apps can fail to render.
            _ctx.Logger.Warn("Ablegen fehlgeschlagen", ex);
            _vm.Status = "Ablegen fehlgeschlagen";
        }
        // Returns true for Share, Shelf, a missing launcher and after a caught failure; false only
        // when the launcher took nothing.
        return true;
    }

    /// <summary>Files and folders from a file drop, else one link or text entry.</summary>
    private static List<ShelfItem> ItemsFrom(IDataObject data)
    {
        var items = new List<ShelfItem>();
        // A file drop takes priority and is used alone; any text in the same data is then ignored.
        if (data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            items.AddRange(paths.Select(p => ShelfItem.ForPath(p)));
            return items;
        }
        // The URL format is UTF-16 and NUL-terminated.
        var text = data.GetData(UrlFormat) switch
        {
            MemoryStream ms => System.Text.Encoding.Unicode.GetString(ms.ToArray()).Split('\0')[0],
            string s => s,
            _ => data.GetData(DataFormats.UnicodeText) as string,
        };
        // Blank or whitespace-only text gives an empty list, so the drop adds nothing.
        if (!string.IsNullOrWhiteSpace(text)) items.Add(ShelfItem.ForText(text));
        return items;
    }

    /// <summary>A file drop list for existing files and folders, plus links and texts as text.</summary>
    public DataObject CreateData(IReadOnlyList<ShelfItem> items)
    {
        // Cleared before every drag-out and every copy, so only a drop that happens after this
        // call can set it.
        _backOnShelf = false;
        var data = new DataObject();
        // Only files and folders that still exist become paths; missing ones are left out of the
        // data.
        var paths = items.Where(i => i.Kind is ShelfKind.File or ShelfKind.Folder && i.Exists)
                         .Select(i => i.Path!).ToArray();
        if (paths.Length > 0) data.SetData(DataFormats.FileDrop, paths);
        var texts = items.Where(i => i.Kind is ShelfKind.Link or ShelfKind.Text).Select(i => i.Text!).ToList();
        // Links and texts are joined one per line, e.g. one link and one note become two lines of
        // text.
        if (texts.Count > 0) data.SetText(string.Join(Environment.NewLine, texts));
        return data;
    }

    /// <summary>Items another app accepted leave the shelf.</summary>
    public void Handed(IReadOnlyList<ShelfItem> items)
    {
        // The drag ended back on the shelf: the flag is reset and the items stay.
        if (_backOnShelf)
        {
            _backOnShelf = false;
            return;
        }
        Remove(items);
    }

    public void Open(ShelfItem item)
    {
        // Plain text has nothing to open.
        if (item.Kind == ShelfKind.Text) return;
        try
        {
            // Opens the path, or a link's text, through the shell, so the default app or the
            // browser handles it.
            Process.Start(new ProcessStartInfo((item.Path ?? item.Text)!) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _ctx.Logger.Warn($"Öffnen fehlgeschlagen: {item.Name}", ex);
            _vm.Status = "Öffnen fehlgeschlagen";
        }
    }

    /// <summary>Shows a file or folder selected in Explorer.</summary>
    public void Reveal(ShelfItem item)
    {
        // Only files and folders can be shown in Explorer; other kinds return without doing
        // anything.
        if (item.Kind is not (ShelfKind.File or ShelfKind.Folder)) return;
        try
        {
            // The /select switch with the path in quotes makes Explorer open the parent folder and
            // select the entry.
            Process.Start("explorer.exe", $"/select,\"{item.Path}\"");
        }
        catch (Exception ex)
        {
            _ctx.Logger.Warn($"Im Ordner zeigen fehlgeschlagen: {item.Path}", ex);
        }
    }

    /// <summary>Removes the entries; an owned copy in the shelf folder is deleted with it.</summary>
    public void Remove(IReadOnlyList<ShelfItem> items)
    {
        foreach (var item in items)
        {
            // Matches on Id, so an item that is no longer on the shelf is skipped; only Owned
            // copies are deleted from disk, folders recursively.
            var vm = _vm.Items.FirstOrDefault(i => i.Id == item.Id);
            if (vm is null) continue;
            _vm.Items.Remove(vm);
            if (!item.Owned) continue;
            try
            {
                if (item.Kind == ShelfKind.Folder) Directory.Delete(item.Path!, recursive: true);
                else File.Delete(item.Path!);
            }
            catch (Exception ex)
            {
                _ctx.Logger.Warn($"Kopie nicht gelöscht: {item.Path}", ex);
            }
        }
        // Saves once after the loop, which also updates the summary.
        Save();
    }

    public void Share(IReadOnlyList<ShelfItem> items)
    {
        // When the share service returns false, the status tells an empty list apart from a share
        // that could not happen.
        if (!_share.Share(items, m => _ctx.Logger.Warn(m)))
            _vm.Status = items.Count == 0 ? "Nichts zum Teilen" : "Teilen nicht möglich";
    }

    public void Copy(IReadOnlyList<ShelfItem> items)
    {
        if (items.Count == 0) return;
        try
        {
            // copy: true asks the clipboard to keep the data after the app exits; CreateData also
            // clears _backOnShelf.
            Clipboard.SetDataObject(CreateData(items), copy: true);
            _vm.Status = items.Count == 1 ? "Kopiert" : $"{items.Count} Einträge kopiert";
        }
        catch (Exception ex)
        {
            // The clipboard may be held by another app.
            _ctx.Logger.Warn("Kopieren fehlgeschlagen", ex);
            _vm.Status = "Kopieren fehlgeschlagen";
        }
    }

    public void PasteFromClipboard()
    {
        try
        {
            var data = Clipboard.GetDataObject();
            // Pasting goes through the shelf drop branch, so it gets the same duplicate check,
            // saving and status text.
            if (data is not null && CanAccept(data)) Drop(data, DropZone.Shelf);
            else _vm.Status = "Nichts zum Einfügen";
        }
        catch (Exception ex)
        {
            _ctx.Logger.Warn("Einfügen fehlgeschlagen", ex);
            _vm.Status = "Einfügen fehlgeschlagen";
        }
    }

    /// <summary>
    /// Opens this module's panel as a user request; used by the hotkey and the widget header.
    /// </summary>
    public void OpenPanel() => _ctx.Host.ShowModule(Id, userRequest: true);

    private void Add(ShelfItem item)
    {
        // Does not save or update the summary; callers such as Drop and InitializeAsync do that
        // afterwards.
        var vm = new ShelfItemViewModel(item);
        _vm.Items.Add(vm);
        LoadIcon(vm);
    }

    /// <summary>Shell icon off the UI thread; links and texts keep their glyph.</summary>
    private static async void LoadIcon(ShelfItemViewModel vm)
    {
        // Entries that are not files or folders, or whose file is missing, keep their glyph.
        if (vm.Item.Kind is not (ShelfKind.File or ShelfKind.Folder) || vm.Missing) return;
        var path = vm.Item.Path!;
        // The shell icon is fetched on the thread pool, and the assignment after await runs on the
        // caller's context, so the bound Image updates there.
        vm.Icon = await Task.Run(() => ShellIcon.For(path));
    }

    private void Save()
    {
        // Writes the whole list under "items", the key InitializeAsync reads, then refreshes
        // IsEmpty, Summary and ActionScope.
        _ctx.Settings.SaveData("items", _vm.Items.Select(i => i.Item).ToList());
        _vm.UpdateSummary();
    }
}
