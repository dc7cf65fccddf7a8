using System.Globalization;
using System.Text.RegularExpressions;

namespace WinNotch.Modules.TimerStopwatch.Model;

/// Liest frei formulierte Zeitangaben: "25 min", "1 h 13", "1,5h", "1:25:30", "13:25 Uhr", "Eier 13:25" (→ 13 min 25 s, Name "Eier").
/// Reihenfolge: 1) "[Name] bis/um HH[:MM] [Uhr]" oder "[Name] HH:MM Uhr" → Restdauer bis zur nächsten Uhrzeit (schon vorbei = morgen);
/// 2) "[Name] A:BB[:CC]" → Dauer (2 Teile MM:SS, 3 Teile HH:MM:SS);
/// 3) freie Zahlen/Einheiten aufsummiert, der Rest wird Name. Ohne Name bleibt Name null (außer bei 1), Aufrufer kann einen sinnvollen Default vergeben).
public static partial class DurationParser
{
    public sealed record Result(TimeSpan Duration, string? Name);

    /// <summary>
    /// Checked before ClockRegex so "bis 13" and "um 9" work without minutes or "Uhr"; the name
    /// group is lazy, so the last "bis"/"um" before the time is the keyword.
    /// </summary>
    [GeneratedRegex(@"^(?:(?<name>.*?)\s+)?(?:bis|um)\s+(?<h>\d{1,2})(?:[:.](?<m>\d{2}))?(?:\s*uhr)?$", RegexOptions.IgnoreCase)]
    private static partial Regex UntilRegex();

    /// <summary>
    /// Without "bis"/"um" a time needs both minutes and "Uhr"; plain "13:25" must fall through to
    /// ColonRegex as a duration.
    /// </summary>
    [GeneratedRegex(@"^(?:(?<name>.*?)\s+)?(?<h>\d{1,2})[:.](?<m>\d{2})\s*uhr$", RegexOptions.IgnoreCase)]
    private static partial Regex ClockRegex();

    /// <summary>
    /// Only a colon separates here (no dot), so "1.5" reaches the free-form step as a decimal
    /// number.
    /// </summary>
    [GeneratedRegex(@"^(?:(?<name>.*?)\s+)?(?<a>\d{1,3}):(?<b>\d{2})(?::(?<c>\d{2}))?$")]
    private static partial Regex ColonRegex();

    /// <summary>
    /// The negative lookahead stops a unit from matching the start of a word, e.g. "m" in "milch",
    /// so such words stay in the name.
    /// </summary>
    [GeneratedRegex(@"(?<num>\d+(?:[.,]\d+)?)\s*(?<unit>stunden|stunde|std|h|minuten|minute|min|m|sekunden|sekunde|sek|s)?(?![a-zäöüß])", RegexOptions.IgnoreCase)]
    private static partial Regex PartRegex();

    public static Result? Parse(string? input, DateTimeOffset nowLocal)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        var text = input.Trim();

        // 1) Uhrzeit: "[Name] bis 13:30 [Uhr]" oder "[Name] 13:30 Uhr" → bis zu dieser Uhrzeit (heute, sonst morgen)
        var m = UntilRegex().Match(text);
        if (!m.Success) m = ClockRegex().Match(text);
        if (m.Success)
        {
            int h = int.Parse(m.Groups["h"].Value), min = m.Groups["m"].Success ? int.Parse(m.Groups["m"].Value) : 0;
            if (h > 23 || min > 59) return null;
            var target = new DateTimeOffset(nowLocal.Year, nowLocal.Month, nowLocal.Day, h, min, 0, nowLocal.Offset);
            // A target equal to now counts as passed, so the result is always positive: at 14:00,
            // "um 14" gives 24 h.
            if (target <= nowLocal) target = target.AddDays(1);
            var d = target - nowLocal;
            // Rounded up so a target of 13:25 is not reached a fraction of a second early.
            d = TimeSpan.FromSeconds(Math.Ceiling(d.TotalSeconds));
            return new Result(d, Clean(m.Groups["name"].Value) ?? $"bis {h:00}:{min:00}");
        }

        // 2) [Name] A:BB[:CC] → Dauer
        m = ColonRegex().Match(text);
        if (m.Success)
        {
            int a = int.Parse(m.Groups["a"].Value), b = int.Parse(m.Groups["b"].Value);
            // The second part, and with three parts the third, must stay below 60.
            if (b > 59 || m.Groups["c"].Success && int.Parse(m.Groups["c"].Value) > 59) return null;
            var d = m.Groups["c"].Success
                ? new TimeSpan(a, b, int.Parse(m.Groups["c"].Value))
                : new TimeSpan(0, a, b);                 // 1:25 → 1 min 25 s
            return d > TimeSpan.Zero ? new Result(d, Clean(m.Groups["name"].Value)) : null;
        }

        // 3) freie Zahlen/Einheiten aufsummieren — Name = der Rest, der kein Teil war
        var total = TimeSpan.Zero;
        char? lastUnit = null;
        var any = false;
        var rest = text;
        foreach (Match p in PartRegex().Matches(text))
        {
            var n = double.Parse(p.Groups["num"].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            char unit;
            if (p.Groups["unit"].Success)
            {
                var u = char.ToLowerInvariant(p.Groups["unit"].Value[0]);
                // All seconds units and "std"/"stunde(n)" start with 's'; the "st" prefix
                // separates hours from seconds.
                unit = u == 's' && p.Groups["unit"].Value.StartsWith("st", StringComparison.OrdinalIgnoreCase) ? 'h' : u; // "std"/"stunde(n)"
            }
            else
            {
                // A bare number takes the next smaller unit after the previous one: "1 h 13" → 1 h
                // 13 min, "5 min 30" → 5 min 30 s; first or after seconds it is minutes.
                unit = lastUnit switch { 'h' => 'm', 'm' => 's', _ => 'm' };
            }
            total += unit switch { 'h' => TimeSpan.FromHours(n), 's' => TimeSpan.FromSeconds(n), _ => TimeSpan.FromMinutes(n) };
            lastUnit = unit;
            any = true;
            // Removes every occurrence of the matched text, not just this match; the leftover
            // becomes the name.
            rest = rest.Replace(p.Value, " ");
        }
        // More than two days is rejected as an implausible entry.
        if (!any || total <= TimeSpan.Zero || total > TimeSpan.FromDays(2)) return null;
        total = TimeSpan.FromSeconds(Math.Round(total.TotalSeconds));
        return new Result(total, Clean(rest));
    }

    private static string? Clean(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var collapsed = Regex.Replace(name, @"\s+", " ").Trim(' ', '-', ',', ':');
        if (collapsed.Length == 0) return null;
        // Only the first letter is uppercased, the rest is kept.
        return char.ToUpper(collapsed[0], CultureInfo.GetCultureInfo("de-DE")) + collapsed[1..];
    }
}
