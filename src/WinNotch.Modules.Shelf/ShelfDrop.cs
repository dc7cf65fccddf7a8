using System.Globalization;

namespace WinNotch.Modules.Shelf;

/// <summary>Texthilfen für abgelegte Inhalte: Links erkennen, Titel, erste Zeile, Größe.</summary>
public static class ShelfDrop
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Only what <c>new Uri</c> takes as absolute counts, because ShareService builds one from the
    /// text: "www.x.de" is no link. Web and mail schemes only, so "Notiz:Milch" stays text.
    /// </summary>
    public static bool IsLink(string text)
    {
        var t = text.Trim();
        return t.Length > 0 && !t.Any(char.IsWhiteSpace)
            && Uri.TryCreate(t, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps
                || uri.Scheme == Uri.UriSchemeFtp || uri.Scheme == Uri.UriSchemeMailto);
    }

    /// <summary>Kurzer Titel: Host ohne "www." plus Pfad, z. B. "example.de/docs"; bei mailto die Adresse.</summary>
    public static string LinkTitle(string text)
    {
        var t = text.Trim();
        if (!Uri.TryCreate(t, UriKind.Absolute, out var uri) || uri.Host.Length == 0) return FirstLine(t, 60);
        if (uri.Scheme == Uri.UriSchemeMailto) return FirstLine(t[(uri.Scheme.Length + 1)..], 60);
        var host = uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host;
        return FirstLine(host + uri.AbsolutePath.TrimEnd('/'), 60);
    }

    /// <summary>Erste nicht leere Zeile, bei mehr als <paramref name="max"/> Zeichen mit "…" gekürzt.</summary>
    public static string FirstLine(string text, int max)
    {
        var line = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
        return line.Length <= max ? line : line[..(max - 1)] + "…";
    }

    /// <summary>Binäre Einheiten mit deutschem Komma: 512 B, 2 KB, 1,5 MB, 3,2 GB.</summary>
    public static string Size(long bytes) => bytes switch
    {
        >= 1L << 30 => string.Format(De, "{0:0.0} GB", bytes / (double)(1L << 30)),
        >= 1L << 20 => string.Format(De, "{0:0.0} MB", bytes / (double)(1L << 20)),
        >= 1L << 10 => string.Format(De, "{0:0} KB", bytes / (double)(1L << 10)),
        _ => $"{bytes} B",
    };
}
