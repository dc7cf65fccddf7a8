/*
 * Shows the dashboard's widgets as a paged grid and switches every tile to an edit surface while
 * the view model is editing. Rebuild packs the sizes from vm.Layout into placements, keeps vm.Page
 * in range and mounts only the cells on that page. Placements and layout entries are matched by
 * index. Edit buttons and drag-and-drop call back into the view model, whose LayoutChanged and
 * Page changes lead back into Rebuild. The picker list is rebuilt whenever IsPicking changes, and
 * the mouse wheel steps through pages.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WinNotch.Core;
using WinNotch.Core.Ui;

namespace WinNotch.Modules.Dashboard;

/// <summary>
/// The paged widget grid. Each rebuild packs vm.Layout with WidgetLayout.Pack and mounts the
/// tiles of vm.Page; in edit mode every tile gets its name, sizes, remove and move controls.
/// </summary>
public partial class DashboardView : UserControl
{
    private readonly DashboardViewModel _vm;
    private readonly DashboardModule _module;
    /// <summary>
    /// Set only while DoDragDrop runs; Drop reads it instead of the drag data.
    /// </summary>
    private WidgetEntry? _dragged;
    /// <summary>
    /// Press position on a tile, cleared on release or once a drag begins.
    /// </summary>
    private Point? _dragStart;

    public DashboardView(DashboardViewModel vm, DashboardModule module)
    {
        InitializeComponent();
        _vm = vm;
        _module = module;
        DataContext = vm;
        // Subscribed only while shown: the view model outlives every view the module creates.
        Loaded += (_, _) =>
        {
            // Attached on each Loaded and detached on Unloaded, so a view shown again holds one
            // subscription, not two.
            _vm.LayoutChanged += OnLayoutChanged;
            _vm.PropertyChanged += OnVmChanged;
            // Builds at once, since changes made while unloaded raised nothing here.
            Rebuild();
            BuildPicker();
        };
        Unloaded += (_, _) =>
        {
            _vm.LayoutChanged -= OnLayoutChanged;
            _vm.PropertyChanged -= OnVmChanged;
        };
    }

    private void OnLayoutChanged(object? sender, EventArgs e) => Rebuild();

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes are ignored.
        if (e.PropertyName == nameof(DashboardViewModel.Page)) Rebuild();
        else if (e.PropertyName == nameof(DashboardViewModel.IsPicking)) BuildPicker();
    }

    /// <summary>Pages of the current layout; an empty layout still has one.</summary>
    private static int PageCount(IReadOnlyList<WidgetPlacement> placements)
        => placements.Count == 0 ? 1 : placements[^1].Page + 1;

    /// <summary>
    /// Sizes are passed in layout order, so placement i belongs to vm.Layout[i].
    /// </summary>
    private IReadOnlyList<WidgetPlacement> Pack()
        => WidgetLayout.Pack(_vm.Layout.Select(e => e.Size).ToList());

    private void Rebuild()
    {
        var placements = Pack();
        var pages = PageCount(placements);
        // After a removal the page may be gone; setting Page rebuilds through OnVmChanged.
        var page = Math.Clamp(_vm.Page, 0, pages - 1);
        // For example, with three pages and Page 2, a removal that leaves two pages clamps Page to
        // 1.
        if (page != _vm.Page)
        {
            _vm.Page = page;
            // Setting Page already triggers a rebuild through OnVmChanged, so returning here
            // avoids building twice.
            return;
        }

        Cells.Children.Clear();
        for (var i = 0; i < placements.Count; i++)
        {
            var p = placements[i];
            // Cells on other pages are not created at all.
            if (p.Page != page) continue;
            var cell = CellFor(_vm.Layout[i]);
            // Outside edit mode, a widget that returns no content leaves its grid area empty.
            if (cell is null) continue;
            Grid.SetColumn(cell, p.Column);
            Grid.SetRow(cell, p.Row);
            Grid.SetColumnSpan(cell, p.ColumnSpan);
            Grid.SetRowSpan(cell, p.RowSpan);
            Cells.Children.Add(cell);
        }
        // Three pages while on index 1 shows "Seite 2 von 3"; a single page shows nothing.
        PageHint.Text = pages > 1 ? $"Seite {page + 1} von {pages}" : "";
    }

    private FrameworkElement? CellFor(WidgetEntry entry)
    {
        var content = _module.Create(entry);
        if (!_vm.IsEditing)
        {
            // Null leaves the cell empty.
            if (content is null) return null;
            // A transparent background, unlike none, makes the whole border receive mouse clicks.
            var host = new Border { Child = content, Margin = new Thickness(4), Background = Brushes.Transparent };
            // Buttons inside the widget handle their own clicks, so only the rest of the tile opens the module.
            host.MouseLeftButtonUp += (_, _) => _module.OpenModule(entry);
            return host;
        }
        // In edit mode a tile appears even without content, so it can still be resized or removed.
        return EditCell(entry, content);
    }

    private FrameworkElement EditCell(WidgetEntry entry, FrameworkElement? content)
    {
        var grid = new Grid();
        if (content is not null)
        {
            // The content is dimmed and made click-through, so presses land on the cell and can
            // start a drag.
            content.IsHitTestVisible = false;
            content.Opacity = 0.35;
            grid.Children.Add(content);
        }

        var name = new TextBlock { Text = _module.NameOf(entry), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        name.SetResourceReference(StyleProperty, "T.Body");
        var remove = IconButton("\uE711", "Entfernen", () => _vm.Remove(entry));
        // Remove is docked right and added first, so the name, added last, fills the remaining
        // width and trims.
        DockPanel.SetDock(remove, Dock.Right);
        var top = new DockPanel();
        top.Children.Add(remove);
        top.Children.Add(name);
        DockPanel.SetDock(top, Dock.Top);

        var bottom = new WrapPanel { VerticalAlignment = VerticalAlignment.Bottom };
        bottom.Children.Add(IconButton("\uE76B", "Nach vorn", () => _vm.Shift(entry, -1)));
        bottom.Children.Add(IconButton("\uE76C", "Nach hinten", () => _vm.Shift(entry, 1)));
        var sizes = _module.SizesOf(entry);
        // Size buttons appear only when the widget offers more than one size.
        if (sizes.Count > 1)
            foreach (var size in sizes)
            {
                var b = TextButton(SizeLabel(size), SizeName(size), () => _vm.Resize(entry, size));
                // The current size stands out.
                if (size != entry.Size) b.Opacity = 0.55;
                bottom.Children.Add(b);
            }

        var overlay = new DockPanel { Margin = new Thickness(8) };
        overlay.Children.Add(top);
        // As the last child, bottom fills the rest of the overlay and its buttons sit at the
        // bottom edge.
        overlay.Children.Add(bottom);
        grid.Children.Add(overlay);

        var cell = new Border
        {
            Child = grid,
            Margin = new Thickness(4),
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1.5),
            Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)),
            AllowDrop = true,
            Cursor = Cursors.SizeAll,
        };
        cell.SetResourceReference(Border.BorderBrushProperty, "Brush.Accent");

        // Drag onto another tile: the dragged widget takes its place. Buttons handle their own
        // mouse down, so a drag only starts from the tile itself.
        cell.MouseLeftButtonDown += (_, e) => _dragStart = e.GetPosition(this);
        // Releasing before moving far enough ends the gesture without a drag.
        cell.MouseLeftButtonUp += (_, _) => _dragStart = null;
        cell.MouseMove += (_, e) =>
        {
            // Runs only after a press on this cell while the left button is still down.
            if (_dragStart is not { } start || e.LeftButton != MouseButtonState.Pressed) return;
            var d = e.GetPosition(this) - start;
            // Below the system drag distance on both axes, nothing happens yet.
            if (Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // Cleared first, so further moves during this gesture cannot start a second drag.
            _dragStart = null;
            _dragged = entry;
            // DoDragDrop blocks until the drop or cancel, and the Drop handler runs inside it, so
            // _dragged is still set there.
            DragDrop.DoDragDrop(cell, entry.Key, DragDropEffects.Move);
            _dragged = null;
        };
        cell.Drop += (_, _) =>
        {
            // Only a drag started in this view moves anything; the entry.Key payload is not read.
            if (_dragged is { } from) _vm.Move(from, entry);
        };
        return cell;
    }

    private void BuildPicker()
    {
        PickerList.Children.Clear();
        // The list stays cleared while not picking.
        if (!_vm.IsPicking) return;
        foreach (var option in _vm.Options)
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };

            var sizes = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var size in option.Sizes)
                sizes.Children.Add(TextButton(SizeLabel(size), SizeName(size), () => _vm.Add(option, size)));
            // Sizes dock right and the glyph docks left; the title block, added last, fills the
            // middle.
            DockPanel.SetDock(sizes, Dock.Right);
            row.Children.Add(sizes);

            var glyph = new TextBlock { Text = option.Glyph, Width = 28 };
            glyph.SetResourceReference(StyleProperty, "T.Icon");
            DockPanel.SetDock(glyph, Dock.Left);
            row.Children.Add(glyph);

            var title = new TextBlock { Text = option.Name, TextTrimming = TextTrimming.CharacterEllipsis };
            title.SetResourceReference(StyleProperty, "T.Body");
            var module = new TextBlock { Text = option.Module, TextTrimming = TextTrimming.CharacterEllipsis };
            module.SetResourceReference(StyleProperty, "T.Dim");
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(title);
            text.Children.Add(module);
            row.Children.Add(text);

            PickerList.Children.Add(row);
        }
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (_vm.IsPicking) return;
        // Wheel down (negative delta) moves to the next page and wheel up to the previous one,
        // clamped: on the last page, wheel down stays there.
        var page = Math.Clamp(_vm.Page + (e.Delta < 0 ? 1 : -1), 0, PageCount(Pack()) - 1);
        if (page != _vm.Page) _vm.Page = page;
        // Marked handled, so the wheel does not also scroll a parent.
        e.Handled = true;
    }

    /// <summary>
    /// Any size other than Small, Medium or Large is labelled "XL".
    /// </summary>
    private static string SizeLabel(WidgetSize size) => size switch
    {
        WidgetSize.Small => "S",
        WidgetSize.Medium => "M",
        WidgetSize.Large => "L",
        _ => "XL",
    };

    private static string SizeName(WidgetSize size) => size switch
    {
        WidgetSize.Small => "Klein",
        WidgetSize.Medium => "Mittel",
        WidgetSize.Large => "Groß",
        _ => "Ganze Seite",
    };

    private static Button IconButton(string glyph, string tip, Action click)
    {
        var icon = new TextBlock { Text = glyph, FontSize = 11 };
        icon.SetResourceReference(StyleProperty, "T.Icon");
        return MakeButton(icon, tip, click);
    }

    private static Button TextButton(string text, string tip, Action click) => MakeButton(text, tip, click);

    /// <summary>
    /// Every button gets the same style, padding, margin and corner radius, and a click runs the
    /// given action.
    /// </summary>
    private static Button MakeButton(object content, string tip, Action click)
    {
        var b = new Button { Content = content, ToolTip = tip, Padding = new Thickness(7, 3, 7, 3), Margin = new Thickness(0, 0, 4, 4) };
        b.SetResourceReference(StyleProperty, "Btn.Base");
        Att.SetCornerRadius(b, new CornerRadius(6));
        b.Click += (_, _) => click();
        return b;
    }
}
