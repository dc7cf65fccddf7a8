using System.IO;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WinNotch.Modules.Shelf;

public enum ShelfKind { File, Folder, Link, Text }

/// <summary>
/// Ein Eintrag der Ablage: eine Datei bzw. ein Ordner
/// (<see cref="Path"/>), eine Verknüpfung (<see cref="ShelfKind.Link"/>)
/// oder reiner Text/Schnipsel (<see cref="ShelfKind.Text"/>).
/// </summary>
public sealed record ShelfItem
{
    /// <summary>
    /// Each instance gets a fresh Id and AddedUtc, so two entries for the same content never
    /// compare equal as records. Use SameAs to find duplicates.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// File and Folder use Path, Link and Text use Text. Duplicates need the same kind: paths
    /// compare case-insensitively, text exactly. For a trailing backslash, "C:\Docs\" shows as
    /// "Docs", and a root such as "C:\" falls back to the full path. Exists checks the disk on
    /// every read and is not serialized.
    /// </summary>
    public ShelfKind Kind { get; init; }

    /// <summary>Datei-/Ordnerpfad (Kind <see cref="ShelfKind.File"/>/<see cref="ShelfKind.Folder"/>).</summary>
    public string? Path { get; init; }

    /// <summary>Link-/Textinhalt (Kind <see cref="ShelfKind.Link"/>/<see cref="ShelfKind.Text"/>).</summary>
    public string? Text { get; init; }

    /// <summary>
    /// ForPath makes anything that is not an existing directory a File, even a missing path.
    /// ForText checks for a link before trimming and stores the trimmed text.
    /// </summary>
    public DateTime AddedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// <c>true</c> = eine per Speichern-Drop angelegte Kopie liegt im
    /// Ablage-Verzeichnis und wird beim Entfernen mit gelöscht; Dateien
    /// per Verweis (<c>false</c>) bleiben bestehen.
    /// </summary>
    public bool Owned { get; init; }

    /// <summary>Anzeigename für die Zeile.</summary>
    [JsonIgnore]
    public string Name => Kind switch
    {
        ShelfKind.File or ShelfKind.Folder
            => System.IO.Path.GetFileName(Path?.TrimEnd('\\')) is { Length: > 0 } n ? n : (Path ?? ""),
        ShelfKind.Link => ShelfDrop.LinkTitle(Text ?? ""),
        _ => ShelfDrop.FirstLine(Text ?? "", 60),
    };

    /// <summary>Liegt der Inhalt noch wirklich vor (Textschnipsel immer)?</summary>
    [JsonIgnore]
    public bool Exists => Kind switch
    {
        ShelfKind.File => File.Exists(Path),
        ShelfKind.Folder => Directory.Exists(Path),
        _ => true,
    };

    /// <summary>Eintrag für einen Datei-/Ordnerpfad.</summary>
    public static ShelfItem ForPath(string path, bool owned = false) =>
        new()
        {
            Kind = Directory.Exists(path) ? ShelfKind.Folder : ShelfKind.File,
            Path = path,
            Owned = owned,
        };

    /// <summary>Eintrag für einen Text – Verknüpfungen werden erkannt.</summary>
    public static ShelfItem ForText(string text) =>
        new()
        {
            Kind = ShelfDrop.IsLink(text) ? ShelfKind.Link : ShelfKind.Text,
            Text = text.Trim(),
        };

    /// <summary>Duplikat-Prüfung für neue Drops.</summary>
    public bool SameAs(ShelfItem other) => Kind switch
    {
        ShelfKind.File or ShelfKind.Folder
            => Kind == other.Kind && string.Equals(Path, other.Path, StringComparison.OrdinalIgnoreCase),
        _ => Kind == other.Kind && Text == other.Text,
    };
}
