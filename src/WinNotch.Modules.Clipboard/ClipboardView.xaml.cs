/*
 * Code-behind for the clipboard panel that turns keys, context-menu clicks and card clicks into
 * view-model selection changes and command calls. It listens to the view model to focus the search
 * box and to scroll the selected card into view, and defers both through the dispatcher. Up and
 * Down treat the cards as rows of four. Number keys, Left/Right and Delete act only while the
 * search text is empty, which leaves them to the search box during a query.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WinNotch.Modules.Clipboard;

public partial class ClipboardView : UserControl
{
    /// <summary>
    /// Up and Down step the selection by this count, so one row of cards is assumed to hold four.
    /// </summary>
    private const int PerRow = 4;
    private readonly ClipboardViewModel _vm;

    public ClipboardView(ClipboardViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        // Focus is posted at Input priority instead of being set inside the event. Focus() sets
        // logical focus, and Keyboard.Focus makes the box receive typed keys.
        vm.FocusSearchRequested += (_, _) => Dispatcher.BeginInvoke(() => { SearchBox.Focus(); Keyboard.Focus(SearchBox); }, System.Windows.Threading.DispatcherPriority.Input);
        vm.PropertyChanged += (_, e) =>
        {
            // Scrolling is posted at Background priority so pending layout can create the card's
            // container first.
            if (e.PropertyName == nameof(ClipboardViewModel.Selected))
                Dispatcher.BeginInvoke(BringSelectedIntoView, System.Windows.Threading.DispatcherPriority.Background);
        };
        // PreviewKeyDown tunnels, so these keys are caught before the focused search box sees
        // them. With an empty search, a plain digit therefore pastes instead of starting a query.
        PreviewKeyDown += OnKey;
    }

    // Tastatur: ↑↓ wählen, ←→ nur ohne Suche, Return fügt ein (Strg = nur kopieren, ⇧ = einfach), ohne Suche 1–9 fügt den Eintrag ein, Strg+P pinnt, Entf entfernt.
    private void OnKey(object sender, KeyEventArgs e)
    {
        var mods = Keyboard.Modifiers;
        bool browsing = string.IsNullOrEmpty(_vm.Search);
        switch (e.Key)
        {
            case Key.Down: _vm.MoveSelection(PerRow); break;
            case Key.Up: _vm.MoveSelection(-PerRow); break;
            case Key.Right when browsing: _vm.MoveSelection(+1); break;
            case Key.Left when browsing: _vm.MoveSelection(-1); break;
            case Key.Enter:
                if (mods == ModifierKeys.Control) _vm.CopyOnlyCommand.Execute(null);
                else if (mods == ModifierKeys.Shift) _vm.PastePlainCommand.Execute(null);
                else _vm.PasteCommand.Execute(null);
                break;
            // D1–D9 and NumPad1–NumPad9 are consecutive enum values, so D3 maps to slot 2, the
            // third card.
            case >= Key.D1 and <= Key.D9 when browsing && mods == ModifierKeys.None: paste((int)e.Key - (int)Key.D1); break;
            case >= Key.NumPad1 and <= Key.NumPad9 when browsing && mods == ModifierKeys.None: paste((int)e.Key - (int)Key.NumPad1); break;
            case Key.P when mods == ModifierKeys.Control: _vm.TogglePinCommand.Execute(null); break;
            case Key.Delete when browsing: _vm.RemoveCommand.Execute(null); break;
            // Unlisted keys stay unhandled and reach the search box as normal typing.
            default: return;
        }
        e.Handled = true;
        // A slot past the end does nothing; pressing 7 with five items is still marked handled.
        void paste(int slot) { if (slot < _vm.Items.Count) _vm.PasteCommand.Execute(_vm.Items[slot]); }
    }

    private void BringSelectedIntoView()
    {
        // ContainerFromItem returns null when no container exists, for example under
        // virtualization, and then no scrolling happens.
        if (_vm.Selected is { } s && Cards.ItemContainerGenerator.ContainerFromItem(s) is FrameworkElement fe)
            fe.BringIntoView();
    }

    /// <summary>
    /// Cards and their menu items carry the item as DataContext. Anything else yields null, which
    /// is passed to the command.
    /// </summary>
    private static ClipItemViewModel? Item(object sender) => (sender as FrameworkElement)?.DataContext as ClipItemViewModel;
    private void Menu_Paste(object sender, RoutedEventArgs e) => _vm.PasteCommand.Execute(Item(sender));
    private void Menu_Copy(object sender, RoutedEventArgs e) => _vm.CopyOnlyCommand.Execute(Item(sender));
    private void Menu_Plain(object sender, RoutedEventArgs e) => _vm.PastePlainCommand.Execute(Item(sender));
    private void Menu_Open(object sender, RoutedEventArgs e) => _vm.OpenLinkCommand.Execute(Item(sender));
    private void Menu_Files(object sender, RoutedEventArgs e) => _vm.ShowFilesCommand.Execute(Item(sender));
    private void Menu_Pin(object sender, RoutedEventArgs e) => _vm.TogglePinCommand.Execute(Item(sender));
    private void Menu_Remove(object sender, RoutedEventArgs e) => _vm.RemoveCommand.Execute(Item(sender));

    /// <summary>Klick wählt die Karte, Doppelklick fügt sie ein.</summary>
    private void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Selecting first means a double-click pastes the card it just selected, with the second
        // click arriving as ClickCount 2.
        if (Item(sender) is not { } item) return;
        _vm.Selected = item;
        if (e.ClickCount == 2) _vm.PasteCommand.Execute(item);
    }
}
