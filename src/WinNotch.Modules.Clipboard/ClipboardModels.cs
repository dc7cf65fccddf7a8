/*
 * Holds one clipboard-history entry and the helpers that classify, fingerprint, preview and date
 * it. The text factory runs the text through Classify to pick Link, Color or Text, while file
 * lists and images get fixed kinds. All three factories build a hash from a kind prefix ("t:",
 * "f:", "i:") plus hex digest, so equal content of different kinds never shares a fingerprint.
 * Preview and Ago turn an entry's text and copy time into short German display strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WinNotch.Modules.Clipboard;

/// <summary>Was für ein Kopier-Inhalt liegt vor — bestimmt Symbol, Vorschau und Einfüge-Verhalten.</summary>
public enum ClipKind { Text, Link, Color, Image, Files, Mail }

/// <summary>Ein Zwischenablage-Eintrag. Inhalt als Text-Variante bzw. als Bilddatei.</summary>
public sealed record ClipEntry
{
    /// <summary>
    /// Each new instance draws a fresh Guid, but a `with` copy keeps the same Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public ClipKind Kind { get; init; }
    public string? Text { get; init; }
    public string? Html { get; init; }
    public string? Rtf { get; init; }
    public List<string>? Files { get; init; }
    public string? ImageFile { get; init; }
    public int ImageWidth { get; init; }
    public int ImageHeight { get; init; }
    public string? Source { get; init; }          // Prozessname des Fensters, aus dem kopiert wurde
    public DateTime CopiedUtc { get; init; } = DateTime.UtcNow;
    public bool Pinned { get; init; }
    /// <summary>Inhalts-Fingerabdruck.</summary>
    public string Hash { get; init; } = "";

    /// <summary>Aus Nur-Text einen Eintrag bauen; Linkstellen/Farben erkennt der Klassifikator.</summary>
    public static ClipEntry FromText(string text, string source, string? html = null, string? rtf = null)
    {
        // Classification works on a trimmed copy, while the untrimmed text is what gets stored and
        // hashed.
        var kind = ClipClassifier.Classify(text);
        return new ClipEntry
        {
            Kind = kind,
            Text = text,
            Source = source,
            Hash = ClipClassifier.HashOf("t", text),
            Html = kind == ClipKind.Text ? html : null,   // Formatformen nur bei echtem Text
            Rtf = kind == ClipKind.Text ? rtf : null,
        };
    }

    /// <summary>
    /// The paths are copied into a new list; the hash joins them with newlines in order, so the
    /// same files in another order hash differently.
    /// </summary>
    public static ClipEntry FromFiles(IReadOnlyList<string> files, string source)
        => new()
        {
            Kind = ClipKind.Files,
            Files = files.ToList(),
            Source = source,
            Hash = ClipClassifier.HashOf("f", string.Join("\n", files)),
        };

    /// <summary>
    /// The caller supplies pixelHash already computed; it is only prefixed, and width and height
    /// are stored unchecked.
    /// </summary>
    public static ClipEntry FromImage(string imageFile, int width, int height, string pixelHash, string source)
        => new()
        {
            Kind = ClipKind.Image,
            ImageFile = imageFile,
            ImageWidth = width,
            ImageHeight = height,
            Source = source,
            Hash = "i:" + pixelHash,
        };

    /// <summary>Durchsuchbarer Text — Inhalt, Pfade, Quelle.</summary>
    public string SearchText => Kind switch
    {
        ClipKind.Image => $"Bild {ImageWidth}×{ImageHeight} {Source}",
        ClipKind.Files => string.Join(" ", Files ?? new List<string>()) + " " + Source,
        _ => Text + " " + Source,  // HTML/RTF absichtlich nicht indiziert — sonst ungewollte Treffer durch Markup
    };
}

public enum ClipFilter { All, Text, Links, Images, Files, Pinned }

/// <summary>Erkennt Links und Farbwerte heuristisch und baut die Anzeige-Vorschau.</summary>
public static partial class ClipClassifier
{
    /// <summary>
    /// Accepts exactly 3, 6 or 8 hex digits after '#': "#1a2b3c" matches, the five-digit "#1a2b3"
    /// does not.
    /// </summary>
    [GeneratedRegex(@"^#([0-9a-fA-F]{3}|[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$")]
    private static partial Regex HexColor();
    /// <summary>
    /// The optional fourth part takes digits and dots, so "rgba(0, 0, 0, .5)" matches; "rgb" and
    /// "rgba" are interchangeable for either arity.
    /// </summary>
    [GeneratedRegex(@"^rgba?\(\s*\d{1,3}\s*,\s*\d{1,3}\s*,\s*\d{1,3}\s*(,\s*[\d.]+\s*)?\)$", RegexOptions.IgnoreCase)]
    private static partial Regex RgbColor();

    public static ClipKind Classify(string text)
    {
        var t = text.Trim();
        // Empty, longer than 2048 chars or multi-line input is always plain Text, before any
        // pattern runs.
        if (t.Length == 0 || t.Length > 2048 || t.Contains('\n')) return ClipKind.Text;
        // Colors are tested before the space check because "rgb(1, 2, 3)" contains spaces.
        if (HexColor().IsMatch(t) || RgbColor().IsMatch(t)) return ClipKind.Color;
        if (t.Contains(' ')) return ClipKind.Text;
        // Only these schemes count; "C:\x" parses as an absolute file URI and so stays Text.
        if (Uri.TryCreate(t, UriKind.Absolute, out var u) &&
            u.Scheme is "http" or "https" or "ftp" or "mailto")
            return ClipKind.Link;
        if (t.StartsWith("www.", StringComparison.OrdinalIgnoreCase) && t.Length > 5 && t.IndexOf('.', 4) > 0)
            return ClipKind.Link;
        return ClipKind.Text;
    }

    /// <summary>
    /// Digest is truncated to 12 of 32 bytes, giving 24 hex chars after the prefix.
    /// </summary>
    public static string HashOf(string prefix, string content)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(content));
        return prefix + ":" + Convert.ToHexString(bytes, 0, 12);
    }

    /// <summary>
    /// Same 24-char truncation, but with no kind prefix.
    /// </summary>
    public static string HashOf(byte[] data) =>
        Convert.ToHexString(SHA256.HashData(data), 0, 12);

    /// <summary>Kompakte Einzeilen-Vorschau — Whitespace zusammenziehen. Bewusst ohne
    /// Regex: das Zeichenlimit wird schon während des Aufbaus durchgesetzt.</summary>
    public static string Preview(string? text, int max = 220)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(Math.Min(text.Length, max + 1));
        var space = false;
        foreach (var ch in text)
        {
            if (char.IsWhiteSpace(ch))
            {
                // Leading whitespace is dropped, and any whitespace run becomes a single space.
                if (!space && sb.Length > 0) sb.Append(' ');
                space = true;
            }
            else
            {
                sb.Append(ch);
                space = false;
            }
            // With max 5, "abcdefgh" stops at "abcdef"; that is longer than 5, so it returns
            // "abcde …".
            if (sb.Length > max) break; // +1 als Puffer für den nachher entstehenden Trim
        }
        var t = sb.ToString().TrimEnd();
        return t.Length <= max ? t : t[..max].TrimEnd() + " …";
    }

    public static string Ago(DateTime utc, DateTime nowUtc)
    {
        // A copy time in the future gives a negative span and falls into "gerade eben".
        var d = nowUtc - utc;
        if (d < TimeSpan.FromSeconds(45)) return "gerade eben";
        // Minutes are rounded, so 50 s gives "vor 1 Min." and 59.6 min gives "vor 60 Min.".
        if (d < TimeSpan.FromMinutes(60)) return $"vor {Math.Max(1, (int)Math.Round(d.TotalMinutes))} Min.";
        // Hours are truncated, so 2 h 50 min shows "vor 2 Std.", and only if both times fall on
        // the same local day.
        if (d < TimeSpan.FromHours(24) && utc.ToLocalTime().Date == nowUtc.ToLocalTime().Date)
            return $"vor {(int)d.TotalHours} Std.";
        // Anything older than yesterday shows day and abbreviated month in German format.
        if (utc.ToLocalTime().Date == nowUtc.ToLocalTime().Date.AddDays(-1)) return "gestern";
        return utc.ToLocalTime().ToString("d. MMM", CultureInfo.GetCultureInfo("de-DE"));
    }
}
