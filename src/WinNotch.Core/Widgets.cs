namespace WinNotch.Core;

/// <summary>
/// Kachelgrößen im Dashboard-Raster (siehe <see cref="WidgetLayout"/>). Wide und Compact sind
/// Aliase von Full und Medium; gespeichert wird die Zahl, daher bleibt die Reihenfolge fest.
/// </summary>
public enum WidgetSize
{
    Small,
    Medium,
    Large,
    Full,
    Wide = Full,
    Compact = Medium,
}

/// <summary>Ein Widget, das ein Modul dem Dashboard anbietet.</summary>
public sealed record WidgetDescriptor(string Id, string Name, string Glyph, IReadOnlyList<WidgetSize> Sizes);

/// <summary>Platz eines Widgets: Seite und Zellen im Raster der Seite.</summary>
public sealed record WidgetPlacement(int Page, int Column, int Row, int ColumnSpan, int RowSpan);

/// <summary>
/// Verteilt Widgets in Eingabereihenfolge auf Seiten eines festen Rasters
/// (<see cref="Columns"/> × <see cref="Rows"/>): jedes kommt in die erste freie Lücke der aktuellen
/// Seite, sonst auf eine neue Seite. Frühere Seiten werden nicht wieder aufgefüllt, damit die
/// Reihenfolge beim Blättern erhalten bleibt.
/// </summary>
public static class WidgetLayout
{
    public const int Columns = 4;
    public const int Rows = 2;

    public static (int Columns, int Rows) SpanOf(WidgetSize size) => size switch
    {
        WidgetSize.Small => (1, 1),
        WidgetSize.Medium => (2, 1),
        WidgetSize.Large => (2, 2),
        _ => (Columns, Rows),
    };

    public static IReadOnlyList<WidgetPlacement> Pack(IReadOnlyList<WidgetSize> sizes)
    {
        var result = new List<WidgetPlacement>(sizes.Count);
        var page = 0;
        var used = new bool[Columns, Rows];
        foreach (var size in sizes)
        {
            var (w, h) = SpanOf(size);
            var spot = Find(used, w, h);
            if (spot is null)
            {
                page++;
                used = new bool[Columns, Rows];
                spot = (0, 0);
            }
            var (c, r) = spot.Value;
            for (var x = c; x < c + w; x++)
                for (var y = r; y < r + h; y++)
                    used[x, y] = true;
            result.Add(new WidgetPlacement(page, c, r, w, h));
        }
        return result;
    }

    private static (int Column, int Row)? Find(bool[,] used, int w, int h)
    {
        for (var r = 0; r + h <= Rows; r++)
            for (var c = 0; c + w <= Columns; c++)
            {
                var free = true;
                for (var x = c; x < c + w && free; x++)
                    for (var y = r; y < r + h && free; y++)
                        free = !used[x, y];
                if (free) return (c, r);
            }
        return null;
    }
}
