/*
 * Wraps one shelf entry for display: Id, Name, Tooltip, IsText and Glyph read straight through to
 * the wrapped item, while Missing and Detail are observable fields that only Refresh recomputes.
 * The constructor runs Refresh once, and later calls re-check the entry in place. IsSelected holds
 * the tile's part in the multi-selection.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WinNotch.Modules.Shelf;

/// <summary>Eine Kachel der Ablage – ein öffentliches <see cref="ShelfItem"/> plus live
/// berechnete Anzeigewerte und die Mehrfachauswahl.</summary>
public sealed partial class ShelfItemViewModel : ObservableObject
{
    public ShelfItemViewModel(ShelfItem item)
    {
        Item = item;
        Refresh();
    }

    public ShelfItem Item { get; }
    public Guid Id => Item.Id;
    public string Name => Item.Name;
    public string Tooltip => Item.Path ?? Item.Text ?? "";
    public bool IsText => Item.Kind is ShelfKind.Text or ShelfKind.Link;

    /// <summary>Segoe MDL2-Glyphe je Art des Eintrags.</summary>
    public string Glyph => Item.Kind switch
    {
        ShelfKind.Folder => "\uE8B7",
        ShelfKind.Link => "\uE71B",
        ShelfKind.Text => "\uE8D2",
        _ => "\uE8A5",
    };

    [ObservableProperty] private System.Windows.Media.ImageSource? _icon;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _missing;
    [ObservableProperty] private string _detail = "";

    /// <summary>Prüft Existenz/Größe neu.</summary>
    public void Refresh()
    {
        // Missing is set first because the Detail switch reads it.
        Missing = !Item.Exists;
        Detail = Missing ? "nicht mehr vorhanden" : Item.Kind switch
        {
            ShelfKind.File => SizeOf(Item.Path),
            ShelfKind.Folder => "Ordner",
            ShelfKind.Link => "Link",
            _ => "Text",
        };
    }

    /// <summary>
    /// A path that is null, missing or unreadable makes the FileInfo call throw, and the catch
    /// turns that into an empty detail instead of an exception.
    /// </summary>
    private static string SizeOf(string? path)
    {
        try { return ShelfDrop.Size(new System.IO.FileInfo(path!).Length); }
        catch { return ""; }
    }
}
