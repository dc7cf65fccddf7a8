/*
 * Wraps one clipboard entry for display. Update copies the entry's pin flag, preview text, color
 * swatch and source/age line into properties, and manually notifies the two properties that have
 * no generated setter. Glyph, label, accent color and the Is* flags are recomputed from Entry on
 * every read. RefreshAgo rebuilds only the source/age line, so a caller can refresh ages with one
 * shared clock value without touching the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using WinNotch.Core;

namespace WinNotch.Modules.Clipboard;

public sealed partial class ClipItemViewModel : ObservableObject
{
    public ClipItemViewModel(ClipEntry entry) => Update(entry);

    /// <summary>
    /// The null! initializer is only a placeholder, since the constructor always assigns Entry
    /// through Update.
    /// </summary>
    public ClipEntry Entry { get; private set; } = null!;
    public Guid Id => Entry.Id;
    public ClipKind Kind => Entry.Kind;
    public string Glyph => Kind switch
    {
        ClipKind.Link => "\uE71B",
        ClipKind.Color => "\uE790",
        ClipKind.Image => "\uEB9F",
        ClipKind.Files => "\uE8A5",
        _ => "\uE8D2",
    };
    /// <summary>
    /// For Files, one path gives "Datei" and three give "3 Dateien". For text, a length of 1234 is
    /// shown with the current culture's group separator, e.g. "1.234 Zeichen" under German.
    /// </summary>
    public string KindLabel => Kind switch
    {
        ClipKind.Link => "Link",
        ClipKind.Color => "Farbe",
        ClipKind.Image => $"Bild · {Entry.ImageWidth} × {Entry.ImageHeight}",
        ClipKind.Files => Entry.Files?.Count == 1 ? "Datei" : $"{Entry.Files?.Count} Dateien",
        _ => Entry.Text is { Length: > 0 } t ? $"{t.Length:N0} Zeichen" : "Text",
    };
    public Color KindColor => Kind switch
    {
        ClipKind.Link => Palette.Blue,
        ClipKind.Color => Palette.Purple,
        ClipKind.Image => Palette.Green,
        ClipKind.Files => Palette.Orange,
        _ => Palette.Teal,
    };
    public Brush? Swatch { get; private set; }
    public bool IsImage => Kind == ClipKind.Image;
    public bool IsColor => Kind == ClipKind.Color;
    public bool IsLink => Kind == ClipKind.Link;
    public bool IsFiles => Kind == ClipKind.Files;
    public bool IsTextLike => Kind is ClipKind.Text or ClipKind.Mail or ClipKind.Link;

    /// <summary>
    /// True when either rich format was captured, even if plain Text is also present.
    /// </summary>
    public bool HasFormatting => Entry.Html is not null || Entry.Rtf is not null;

    public void Update(ClipEntry entry)
    {
        Entry = entry;
        IsPinned = entry.Pinned;
        // Vorschau: Bilder ohne Text, Dateien als Liste der Dateinamen, sonst der gekürzte Text.
        Preview = entry.Kind switch
        {
            ClipKind.Image => "",
            ClipKind.Files => string.Join("  ·  ", (entry.Files ?? new List<string>()).Select(f => Path.GetFileName(f.TrimEnd('\\')) is { Length: > 0 } n ? n : f)),
            _ => ClipClassifier.Preview(entry.Text, 220),
        };
        // Only Color entries get a swatch. ParseColor yields null for text it cannot read, so the
        // card simply shows no swatch.
        Swatch = entry.Kind == ClipKind.Color ? ParseColor(entry.Text) : null;
        RefreshAgo(DateTime.UtcNow);
        // KindLabel and Swatch are not generated observable properties, so the view is told about
        // them here. IsPinned, Preview and Meta notify through their generated setters.
        OnPropertyChanged(nameof(KindLabel));
        OnPropertyChanged(nameof(Swatch));
    }

    public void RefreshAgo(DateTime nowUtc)
    {
        var ago = ClipClassifier.Ago(Entry.CopiedUtc, nowUtc);
        // With a source this reads "Source · age", and without one it is just the age text.
        Meta = string.IsNullOrEmpty(Entry.Source) ? ago : $"{Entry.Source} · {ago}";
    }

    /// <summary>
    /// Accepts "rgb(...)" and "rgba(...)", 3- and 8-digit hex, and anything WPF's ColorConverter
    /// parses. Any exception, such as a byte over 255 or missing parentheses, ends in null.
    /// </summary>
    private static Brush? ParseColor(string? text)
    {
        try
        {
            var t = (text ?? "").Trim();
            if (t.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
            {
                // Takes the text between the first '(' and the first ')'. For example, "rgba(255,
                // 0, 10, 0.5)" yields parts 255, 0 and 10, and the alpha part is ignored.
                var parts = t[(t.IndexOf('(') + 1)..t.IndexOf(')')].Split(',').Select(s => s.Trim()).ToArray();
                return Palette.Brush(Color.FromRgb(byte.Parse(parts[0]), byte.Parse(parts[1]), byte.Parse(parts[2])));
            }
            // Doubles each digit, so "#abc" becomes "#aabbcc".
            if (t.Length == 4) // #abc
                t = "#" + string.Concat(t[1..].Select(c => $"{c}{c}"));
            // Moves the trailing alpha to the front for WPF's ARGB order, so "#11223344" becomes
            // "#44112233".
            if (t.Length == 9) // #rrggbbaa → #aarrggbb
                t = "#" + t.Substring(7, 2) + t.Substring(1, 6);
            return Palette.Brush((Color)System.Windows.Media.ColorConverter.ConvertFromString(t));
        }
        catch { return null; }
    }

    /// <summary>
    /// The toolkit's source generator turns these fields into public properties (IsPinned, Preview,
    /// …) that raise PropertyChanged when set.
    /// </summary>
    [ObservableProperty] private bool _isPinned;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private ImageSource? _thumbnail;
    [ObservableProperty] private string _preview = "";
    [ObservableProperty] private string _meta = "";
    [ObservableProperty] private string _shortcut = "";
}
