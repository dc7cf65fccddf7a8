/*
 * Shows the view model's favourites as a wrap panel of launch tiles inside a styled card with a
 * fixed header, each tile a button that hands its favourite to the view model's launch command.
 * The constructor builds the card once and subscribes to the favourites collection. Every
 * collection change, and every Loaded event, throws away all tiles and rebuilds them from scratch
 * through Build. While the widget is unloaded the handler is detached, and Loaded re-attaches it
 * with a remove-then-add so it is never subscribed twice.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using WinNotch.Core.Ui;

namespace WinNotch.Modules.Launcher
{
    /// <summary>Dashboard widget "Favoriten": the favourites as tiles, a click starts one.</summary>
    public sealed class LauncherWidget : ContentControl
    {
        private readonly LauncherViewModel _vm;
        /// <summary>
        /// Only this panel's children are rebuilt; the header and the card around it stay for the
        /// widget's lifetime.
        /// </summary>
        private readonly WrapPanel _tiles = new();

        public LauncherWidget(LauncherViewModel vm)
        {
            _vm = vm;
            Focusable = false;

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 6),
                Children =
                {
                    new TextBlock { Text = "\uE734", Style = Res<Style>("T.Icon"), FontSize = 11, Foreground = Res<Brush>("Brush.Teal") },
                    new TextBlock { Text = "FAVORITEN", Style = Res<Style>("T.Caption"), Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center },
                },
            };
            // Dock order matters here: the header is added first and docked to the top, and the
            // tiles, added last, fill the remaining space of the DockPanel.
            DockPanel.SetDock(header, Dock.Top);
            var body = new DockPanel();
            body.Children.Add(header);
            body.Children.Add(_tiles);
            Content = new Border { Style = Res<Style>("Tile"), Padding = new Thickness(12, 10, 12, 8), Child = body };

            // Same pattern as the other widgets: rebuild on change, detach while unloaded.
            vm.Favorites.CollectionChanged += OnChanged;
            Unloaded += (_, _) => vm.Favorites.CollectionChanged -= OnChanged;
            // Removing before adding keeps exactly one subscription even if Loaded fires without a
            // preceding Unloaded; Build then catches up on changes missed while detached.
            Loaded += (_, _) => { vm.Favorites.CollectionChanged -= OnChanged; vm.Favorites.CollectionChanged += OnChanged; Build(); };
            // Builds once right away, so content exists before the first Loaded.
            Build();
        }

        /// <summary>
        /// FindResource throws when the key is missing and the cast throws on a different type, so
        /// every style and brush key used here must exist in the application resources.
        /// </summary>
        private static T Res<T>(string key) => (T)Application.Current.FindResource(key);

        /// <summary>
        /// Every kind of change (add, remove, move, reset) rebuilds all tiles; the event args are
        /// not inspected.
        /// </summary>
        private void OnChanged(object? sender, NotifyCollectionChangedEventArgs e) => Build();

        private void Build()
        {
            // Clearing first lets Build run any number of times without duplicating tiles.
            _tiles.Children.Clear();
            // With an empty list a single dimmed hint replaces the tiles.
            if (_vm.Favorites.Count == 0)
            {
                _tiles.Children.Add(new TextBlock { Text = "Noch keine Favoriten", Style = Res<Style>("T.Dim"), Margin = new Thickness(0, 6, 0, 0) });
                return;
            }

            foreach (var fav in _vm.Favorites)
            {
                var icon = new Image { Stretch = Stretch.Uniform };
                // The icon arrives later; until then the letter shows.
                icon.SetBinding(Image.SourceProperty, new Binding(nameof(LaunchItemViewModel.Icon)) { Source = fav });
                // All tiles share the one LaunchCommand; CommandParameter tells it which favourite
                // was clicked.
                var tile = new Button
                {
                    Style = Res<Style>("Btn.Base"),
                    Width = 68,
                    Padding = new Thickness(4),
                    Command = _vm.LaunchCommand,
                    CommandParameter = fav,
                    Content = new StackPanel
                    {
                        Children =
                        {
                            new Grid
                            {
                                // The letter border and the image share one 32×32 grid cell. The
                                // image is added after the border so it draws on top, and while
                                // its Source is null only the letter shows.
                                Width = 32, Height = 32,
                                Children =
                                {
                                    new Border
                                    {
                                        Background = fav.LetterBrush,
                                        CornerRadius = new CornerRadius(8),
                                        Child = new TextBlock
                                        {
                                            Text = fav.Letter, Foreground = Brushes.White,
                                            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                                        },
                                    },
                                    icon,
                                },
                            },
                            new TextBlock
                            {
                                Text = fav.Name, Style = Res<Style>("T.Body"), FontSize = 11,
                                TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center,
                                Margin = new Thickness(0, 4, 0, 0),
                            },
                        },
                    },
                };
                // The tooltip is bound rather than set once, so it follows later changes of the
                // item's Tooltip.
                tile.SetBinding(ToolTipProperty, new Binding(nameof(LaunchItemViewModel.Tooltip)) { Source = fav });
                Att.SetCornerRadius(tile, new CornerRadius(8));
                _tiles.Children.Add(tile);
            }
        }
    }
}
