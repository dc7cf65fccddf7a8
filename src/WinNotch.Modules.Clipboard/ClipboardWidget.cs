/*
 * Builds a dashboard tile listing the newest clipboard entries, each row a button that pastes its
 * entry through the view model's PasteCommand. The header button runs OpenPanelCommand instead.
 * The row count comes from the widget size, and the whole list is rebuilt on every change to the
 * view model's Items collection. The subscription is made in the constructor, dropped on Unloaded
 * and restored on Loaded.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WinNotch.Core;
using WinNotch.Core.Ui;

namespace WinNotch.Modules.Clipboard;

/// <summary>
/// Dashboard-Kachel "Zwischenablage" — zeigt die letzten 2/3/7 Einträge je Breite und fügt per Klick ein.
/// </summary>
public sealed class ClipboardWidget : ContentControl
{
    /// <summary>
    /// Supplies Items for change notification, Latest for rows, and both commands.
    /// </summary>
    private readonly ClipboardViewModel _vm;
    private readonly WidgetSize _size;
    /// <summary>
    /// Emptied and refilled on every Build.
    /// </summary>
    private readonly StackPanel _list = new();

    public ClipboardWidget(ClipboardViewModel vm, WidgetSize size)
    {
        _vm = vm;
        _size = size;
        Focusable = false;

        var header = new Button
        {
            Style = Res<Style>("Btn.Base"),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Command = vm.OpenPanelCommand,
            ToolTip = "Ganzen Verlauf öffnen (Strg+Alt+V)",
            Content = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = ClipboardModule.Glyph, Style = Res<Style>("T.Icon"), FontSize = 11, Foreground = Res<Brush>("Brush.Teal") },
                    new TextBlock { Text = "ZWISCHENABLAGE", Style = Res<Style>("T.Caption"), Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center },
                },
            },
        };
        // As the last child, _list fills the rest of the DockPanel below this docked header.
        DockPanel.SetDock(header, Dock.Top);
        header.Margin = new Thickness(0, 0, 0, 6);

        var body = new DockPanel();
        body.Children.Add(header);
        body.Children.Add(_list);

        Content = new Border { Style = Res<Style>("Tile"), Padding = new Thickness(12, 10, 12, 8), Child = body };

        // Remove-then-add on Loaded keeps exactly one handler even though the constructor already
        // subscribed.
        vm.Items.CollectionChanged += OnChanged;
        Unloaded += (_, _) => vm.Items.CollectionChanged -= OnChanged;
        Loaded += (_, _) => { vm.Items.CollectionChanged -= OnChanged; vm.Items.CollectionChanged += OnChanged; Build(); };
        Build();
    }

    /// <summary>
    /// Resources are looked up once at build time; a missing key makes FindResource throw.
    /// </summary>
    private static T Res<T>(string key) => (T)Application.Current.FindResource(key);

    private void OnChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => Build();

    /// <summary>
    /// Small shows 2 rows, Medium 3, and any other size 7.
    /// </summary>
    private int Rows => _size switch
    {
        WidgetSize.Small => 2,
        WidgetSize.Medium => 3,
        _ => 7,
    };

    private void Build()
    {
        _list.Children.Clear();
        // Materialized once so the empty check and the loop use the same snapshot.
        var rows = _vm.Latest(Rows).ToList();
        if (rows.Count == 0)
        {
            _list.Children.Add(new TextBlock { Text = "Noch nichts kopiert", Style = Res<Style>("T.Dim"), Margin = new Thickness(0, 6, 0, 0) });
            return;
        }

        foreach (var row in rows)
        {
            // Klick auf die Zeile fügt sofort ein. Der ganze Verlauf liegt unter Strg+Alt+V.
            var line = new DockPanel();
            // The fixed width keeps preview text aligned across rows.
            var icon = new TextBlock
            {
                Text = row.Glyph,
                Style = Res<Style>("T.Icon"),
                FontSize = 11,
                Width = 18,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Palette.Brush(row.KindColor),
            };
            line.Children.Add(icon);
            // Image rows show their kind label, since they have no text preview.
            line.Children.Add(new TextBlock
            {
                Text = row.IsImage ? row.KindLabel : row.Preview,
                Style = Res<Style>("T.Body"),
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            });

            // The row object itself becomes the command parameter, so PasteCommand receives the
            // entry to paste.
            var btn = new Button
            {
                Style = Res<Style>("Btn.Base"),
                Content = line,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(6, 4, 6, 4),
                Command = _vm.PasteCommand,
                CommandParameter = row,
                ToolTip = (row.IsImage ? row.KindLabel : row.Preview) + "\nKlicken zum Einfügen",
            };
            Att.SetCornerRadius(btn, new CornerRadius(8));
            _list.Children.Add(btn);
        }
    }
}
