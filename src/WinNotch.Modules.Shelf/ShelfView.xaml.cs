/*
 * Connects the shelf panel's WPF input to ShelfViewModel and ShelfModule. For incoming drags,
 * OnDragOver uses ZoneAt to find the zone under the pointer and stores it in HotZone, and the
 * PropertyChanged handler repaints the borders through Highlight. Drop passes the data to the
 * module, and EndDrag clears the drag state. For outgoing drags, a press stores _downAt and
 * _downItem, and a move of more than 6 px starts StartDragOut. A release without a drag toggles
 * the tile's selection. The three tile handlers share _downItem and _dragged, so they depend on
 * arriving in the order down, move, up.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WinNotch.Modules.Shelf;

/// <summary>Codebehind – UI wiring only (Drop/Drag sind WPF-Eingabe-Details).</summary>
public partial class ShelfView
{
    private readonly ShelfViewModel _vm;
    private readonly ShelfModule _module;
    /// <summary>
    /// Pointer position at the last press, relative to this view. Moved measures distance from this
    /// point.
    /// </summary>
    private Point _downAt;
    /// <summary>
    /// The tile pressed and not yet dragged, released or double-clicked. Null means the press was
    /// on empty space or has already been used.
    /// </summary>
    private ShelfItemViewModel? _downItem;
    /// <summary>
    /// Set when the current tile press turned into a drag, so the following mouse up does not
    /// toggle selection.
    /// </summary>
    private bool _dragged;

    public ShelfView(ShelfViewModel vm, ShelfModule module)
    {
        InitializeComponent();
        DataContext = this._vm = vm;
        _module = module;

        vm.PropertyChanged += (_, e) =>
        {
            // Keeps the borders in step with HotZone, whichever code changes it.
            if (e.PropertyName == nameof(ShelfViewModel.HotZone)) Highlight(vm.HotZone);
        };
        Loaded += (_, _) => Highlight(vm.HotZone);

        // Ablegen irgendwo auf der Notch; die Zone bestimmt das Ziel.
        DragEnter += OnDragOver;
        DragOver += OnDragOver;
        DragLeave += (_, e) =>
        {
            // DragLeave also fires when the pointer moves onto a child element. The state is
            // cleared only when the point lies outside this view's bounds.
            var p = e.GetPosition(this);
            if (p.X < 0 || p.Y < 0 || p.X >= ActualWidth || p.Y >= ActualHeight) EndDrag();
        };
        Drop += (_, e) =>
        {
            // The point is taken relative to Zones, the same space ZoneAt tests in. A drop outside
            // every zone is sent to the shelf.
            var zone = ZoneAt(e.GetPosition(Zones));
            EndDrag();
            // A refused hand-over reports None, so the dragged shelf item stays.
            if (ShelfModule.CanAccept(e.Data) && !_module.Drop(e.Data, zone == DropZone.None ? DropZone.Shelf : zone))
                e.Effects = DragDropEffects.None;
            e.Handled = true;
        };

        // A press inside DragAll first counts as empty space. A tile handler that runs after this
        // preview event can set _downItem again.
        DragAll.PreviewMouseLeftButtonDown += (_, e) => { _downAt = e.GetPosition(this); _downItem = null; };
        DragAll.PreviewMouseMove += (_, e) =>
        {
            // Only a press on empty space drags the selection; a pressed tile drags itself.
            if (_downItem is null && e.LeftButton == MouseButtonState.Pressed && Moved(e)) StartDragOut(_vm.Selection);
        };

        PreviewKeyDown += (_, e) =>
        {
            // The modifier check is an exact match, so Ctrl+Shift+V does not paste. Delete, below,
            // ignores modifiers.
            if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
            {
                _vm.PasteCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
            {
                _vm.CopyCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == Key.Delete)
            {
                _vm.RemoveSelectionCommand.Execute(null);
                e.Handled = true;
            }
        };
    }

    // ----- Ablegen: Zonentreffer, Zonen-Hervorhebung -----

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Refusing data here makes the no-drop cursor show and leaves HotZone and IsDragging as
        // they were.
        if (!ShelfModule.CanAccept(e.Data))
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }
        _vm.IsDragging = true;
        var zone = ZoneAt(e.GetPosition(Zones));
        _vm.HotZone = zone;
        // Only the launcher zone asks for Link. The shelf, share and no-zone positions all ask for
        // Copy.
        e.Effects = zone == DropZone.Launcher ? DragDropEffects.Link
            : DragDropEffects.Copy;
        e.Handled = true;
    }

    private void EndDrag()
    {
        _vm.IsDragging = false;
        _vm.HotZone = DropZone.None;
    }

    private DropZone ZoneAt(Point p)
    {
        // Zones are tested in the order shelf, share, launcher, and the first rectangle that
        // contains p wins, so an overlap goes to the earlier zone.
        foreach (var (border, zone) in new[] { (ZoneShelf, DropZone.Shelf), (ZoneShare, DropZone.Share),
                                                (ZoneLauncher, DropZone.Launcher) })
        {
            // Hidden zones and zones not yet laid out have no usable bounds and are skipped.
            if (border.Visibility != Visibility.Visible || border.ActualWidth <= 0) continue;
            // The border's top-left corner is mapped into Zones coordinates so the rectangle lines
            // up with the point from GetPosition(Zones).
            var at = border.TranslatePoint(new Point(0, 0), Zones);
            if (new Rect(at, new Size(border.ActualWidth, border.ActualHeight)).Contains(p)) return zone;
        }
        return DropZone.None;
    }

    private void Highlight(DropZone zone)
    {
        // Passing None leaves all three borders unlit. Every call creates new brushes.
        foreach (var (border, z) in new[] { (ZoneShelf, DropZone.Shelf), (ZoneShare, DropZone.Share),
                                           (ZoneLauncher, DropZone.Launcher) })
        {
            var on = z == zone;
            border.BorderBrush = on ? (System.Windows.Media.Brush)FindResource("Brush.Accent")
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
            border.Background = on
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xF0, 0x2A, 0x10, 0x18))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xF0, 0x14, 0x14, 0x14));
        }
    }

    // ----- Kachelgesten: Klick markiert, Ziehen exportiert -----

    private bool Moved(MouseEventArgs e)
    {
        var d = e.GetPosition(this) - _downAt;
        // For example, a move of (4, 5) is still a click, while (7, 0) or (0, -7) starts a drag.
        return Math.Abs(d.X) > 6 || Math.Abs(d.Y) > 6;
    }

    private void Tile_MouseDown(object sender, MouseButtonEventArgs e)
    {
        _downAt = e.GetPosition(this);
        _downItem = (sender as FrameworkElement)?.Tag as ShelfItemViewModel;
        _dragged = false;

        // A double click opens the item and clears _downItem, so the moves and release that follow
        // neither drag nor toggle it.
        if (e.ClickCount == 2 && _downItem is not null)
        {
            _vm.OpenCommand.Execute(_downItem);
            _downItem = null;
            e.Handled = true;
        }
    }

    private void Tile_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _downItem is null || !Moved(e)) return;

        var item = _downItem;
        _downItem = null;
        _dragged = true;

        // Markierte Kacheln gemeinsam ziehen, sonst nur die angefasste.
        IReadOnlyList<ShelfItemViewModel> going = item.IsSelected ? _vm.Selection : new[] { item };
        StartDragOut(going);
    }

    private void Tile_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // The Tag comparison makes sure the release happens on the same tile that was pressed.
        if (!_dragged && _downItem is not null
            && (sender as FrameworkElement)?.Tag == _downItem)
            _vm.ToggleSelectCommand.Execute(_downItem);
        _downItem = null;
    }

    private void StartDragOut(IReadOnlyList<ShelfItemViewModel> items)
    {
        // A drag from empty space with nothing selected does nothing.
        if (items.Count == 0) return;
        var raw = items.Select(i => i.Item).ToList();
        var data = _module.CreateData(raw);
        // DoDragDrop blocks until the target accepts or the drag is cancelled, and it offers Copy
        // and Link.
        var effect = DragDrop.DoDragDrop(this, data, DragDropEffects.Copy | DragDropEffects.Link);
        // A drag cancelled over the panel gets no Drop or outside DragLeave to clear the zones.
        EndDrag();
        // Handed receives the same list that built the drag data, and only after a target accepted
        // it.
        if (effect != DragDropEffects.None) _module.Handed(raw);
    }

    // ----- Kontextmenü -----

    private static ShelfItemViewModel? Item(object sender) =>
        (sender as FrameworkElement)?.DataContext as ShelfItemViewModel;

    private void Menu_Open(object sender, RoutedEventArgs e) => _vm.OpenCommand.Execute(Item(sender));
    private void Menu_Reveal(object sender, RoutedEventArgs e) => _vm.RevealCommand.Execute(Item(sender));
    /// <summary>
    /// Share and Copy call the module directly with the single clicked item rather than going
    /// through a view model command.
    /// </summary>
    private void Menu_Share(object sender, RoutedEventArgs e)
    { if (Item(sender) is { } i) _module.Share(new[] { i.Item }); }
    private void Menu_Copy(object sender, RoutedEventArgs e)
    { if (Item(sender) is { } i) _module.Copy(new[] { i.Item }); }
    private void Menu_Remove(object sender, RoutedEventArgs e) => _vm.RemoveCommand.Execute(Item(sender));
}
