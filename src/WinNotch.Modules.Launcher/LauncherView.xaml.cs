/*
 * Code-behind for the launcher panel. It moves keyboard focus when the view model asks, and feeds
 * external file, URL or text drops to the view model. Favourite tiles can be dragged onto each
 * other to reorder them. Context-menu clicks pass to view-model commands with the clicked tile's
 * item. Internal tile drags carry a private data format so they are never treated as external
 * drops.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace WinNotch.Modules.Launcher
{
    public partial class LauncherView : UserControl
    {
        /// <summary>
        /// Marks drags that start on a tile, keeping them apart from drops from other applications.
        /// </summary>
        private const string DragFormat = "WinNotch.LaunchItem";
        private readonly LauncherViewModel _vm;
        private Point _dragStart;
        private LaunchItemViewModel? _dragItem;

        public LauncherView(LauncherViewModel vm)
        {
            InitializeComponent();
            DataContext = _vm = vm;
            // Focus is queued on the dispatcher at Input priority, so it runs after the work
            // already in progress rather than inside the event raise.
            vm.FocusSearchRequested += (_, _) => Dispatcher.BeginInvoke(() => { SearchBox.Focus(); Keyboard.Focus(SearchBox); }, DispatcherPriority.Input);
            vm.FocusEditRequested += (_, _) => Dispatcher.BeginInvoke(() => { TargetBox.Focus(); Keyboard.Focus(TargetBox); }, DispatcherPriority.Input);

            DragEnter += (_, e) => { if (IsExternal(e.Data)) DropHint.Visibility = Visibility.Visible; };
            DragLeave += (_, _) => DropHint.Visibility = Visibility.Collapsed;
            DragOver += (_, e) =>
            {
                // Tile drags show Move, external content shows Copy, and anything else is refused;
                // Handled keeps this effect from being overridden.
                e.Effects = e.Data.GetDataPresent(DragFormat) ? DragDropEffects.Move
                          : IsExternal(e.Data) ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            Drop += (_, e) =>
            {
                DropHint.Visibility = Visibility.Collapsed;
                // Tile reordering is done in Tile_Drop, so the view-level drop only adds external
                // content.
                if (!e.Data.GetDataPresent(DragFormat) && IsExternal(e.Data))
                    _vm.AddFromDrop(e.Data);
            };
        }

        /// <summary>
        /// Content is external only when it lacks the tile format and carries a file list, a URL or
        /// Unicode text.
        /// </summary>
        private static bool IsExternal(IDataObject d) =>
            !d.GetDataPresent(DragFormat)
            && (d.GetDataPresent(DataFormats.FileDrop) || d.GetDataPresent("UniformResourceLocatorW") ||
                d.GetDataPresent(DataFormats.UnicodeText));

        private void Tile_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition(this);
            // Each tile stores its item in Tag, read again when the mouse moves.
            _dragItem = (sender as FrameworkElement)?.Tag as LaunchItemViewModel;
        }

        private void Tile_MouseMove(object sender, MouseEventArgs e)
        {
            // Only favourite tiles can be dragged, and only while the left button is held.
            if (e.LeftButton != MouseButtonState.Pressed || _dragItem is null || !_dragItem.IsFavorite) return;
            var d = e.GetPosition(this) - _dragStart;
            // A drag starts only once the pointer moves 8 units on either axis: (5, 7) is ignored,
            // while (9, 0) starts one.
            if (Math.Abs(d.X) < 8 && Math.Abs(d.Y) < 8) return;
            var item = _dragItem;
            // Clearing the pending item first means later mouse moves cannot start a second drag
            // for the same press.
            _dragItem = null;
            DragDrop.DoDragDrop((DependencyObject)sender,
                new DataObject(DragFormat, item), DragDropEffects.Move);
        }

        private void Tile_Drop(object sender, DragEventArgs e)
        {
            // Reordering happens only when a tile item is dropped on another favourite; marking it
            // handled stops it bubbling to the view-level Drop handler.
            if (e.Data.GetData(DragFormat) is LaunchItemViewModel dragged &&
                (sender as FrameworkElement)?.Tag is LaunchItemViewModel target && target.IsFavorite)
            {
                _vm.MoveTo(dragged, target);
                e.Handled = true;
            }
        }

        // ---- context menu + buttons -------------------------------------------------

        private static LaunchItemViewModel? Item(object sender) => (sender as FrameworkElement)?.DataContext as LaunchItemViewModel;
        /// <summary>
        /// Menu entries get the item from the inherited DataContext rather than Tag; a non-item
        /// sender passes null to the command.
        /// </summary>
        private void Menu_Launch(object sender, RoutedEventArgs e) => _vm.LaunchCommand.Execute(Item(sender));
        private void Menu_Admin(object sender, RoutedEventArgs e) => _vm.LaunchAsAdminCommand.Execute(Item(sender));
        private void Menu_Pin(object sender, RoutedEventArgs e) => _vm.PinCommand.Execute(Item(sender));
        private void Menu_Edit(object sender, RoutedEventArgs e) => _vm.BeginEditCommand.Execute(Item(sender));
        private void Menu_Left(object sender, RoutedEventArgs e) => _vm.MoveLeftCommand.Execute(Item(sender));
        private void Menu_Right(object sender, RoutedEventArgs e) => _vm.MoveRightCommand.Execute(Item(sender));
        private void Menu_Remove(object sender, RoutedEventArgs e) => _vm.RemoveCommand.Execute(Item(sender));
    }
}
