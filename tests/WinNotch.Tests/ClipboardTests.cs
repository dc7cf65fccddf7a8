/*
 * Checks the clipboard history and the classifier behind its entries. ClipboardHistory is driven
 * through Load, Add, SetPinned, Clear and Remove. Every entry it discards is observed through the
 * Dropped event. Entries come from Text, which sets CopiedUtc to whole minutes after a fixed
 * instant so that their age order is fixed. ClipClassifier is covered for kind detection, hashing,
 * preview shortening and the German relative-time labels of Ago.
 */
using WinNotch.Modules.Clipboard;
using Xunit;

namespace WinNotch.Tests;

public class ClipboardTests
{
    private static readonly DateTime T0 = new(2026, 5, 10, 12, 0, 0, DateTimeKind.Utc);

    private static ClipEntry Text(string text, int minute, string source = "app") =>
        ClipEntry.FromText(text, source) with { CopiedUtc = T0.AddMinutes(minute) };

    // A recopy must keep the entry's Id and pin, move it up, and hand the replaced image file to Dropped.
    [Fact]
    public void DuplicateAddKeepsIdAndPinAndDropsTheOldImage()
    {
        var h = new ClipboardHistory();
        var dropped = new List<ClipEntry>();
        h.Dropped += (_, e) => dropped.Add(e);
        // Only the file name and the copy time differ between the two images, so the second Add
        // counts as a recopy of the first.
        var first = h.Add(ClipEntry.FromImage("a.png", 2, 2, "abc", "app") with { CopiedUtc = T0 });
        h.Add(Text("other", 1));
        h.SetPinned(first.Id, true);

        var again = h.Add(ClipEntry.FromImage("b.png", 2, 2, "abc", "app") with { CopiedUtc = T0.AddMinutes(2) });

        Assert.Equal(first.Id, again.Id);
        Assert.True(again.Pinned);
        Assert.Equal("b.png", again.ImageFile);
        // Two items rather than three show that the recopy replaced the first entry instead of
        // adding a new one.
        Assert.Equal(2, h.Items.Count);
        Assert.Equal("a.png", Assert.Single(dropped).ImageFile);
    }

    // The cap counts unpinned entries only, drops the oldest, and a negative cap acts as 0.
    [Theory]
    [InlineData(2, new[] { "pinned", "c", "b" }, new[] { "a" })]
    [InlineData(-1, new[] { "pinned" }, new[] { "a", "b", "c" })]
    public void TrimDropsTheOldestUnpinnedOnly(int cap, string[] kept, string[] droppedTexts)
    {
        var h = new ClipboardHistory(cap);
        var dropped = new List<string?>();
        h.Dropped += (_, e) => dropped.Add(e.Text);
        var pinned = Text("pinned", 0) with { Pinned = true };
        h.Load([pinned]);
        // With cap 2, the three unpinned adds exceed the cap by one, so the oldest, a, is dropped
        // and the pinned entry is not counted. With cap -1, each unpinned entry is dropped as soon
        // as it is added, in the order a, b, c.
        h.Add(Text("a", 1));
        h.Add(Text("b", 2));
        h.Add(Text("c", 3));

        Assert.Equal(kept, h.Items.Select(e => e.Text));
        Assert.Equal(droppedTexts, dropped);
    }

    [Theory]
    [InlineData("", ClipFilter.Text, "#fff|hello World")]
    [InlineData("", ClipFilter.Links, "https://example.com")]
    [InlineData("", ClipFilter.Pinned, "https://example.com")]
    [InlineData("WORLD notepad", ClipFilter.All, "hello World")]
    [InlineData("world missing", ClipFilter.All, "")]
    [InlineData("example", ClipFilter.Text, "")]
    public void FilterCombinesKindAndAllWords(string query, ClipFilter filter, string expected)
    {
        // Every query word must match case-insensitively, either in the text or in the source. For
        // example, WORLD matches hello World and notepad matches its source. The Text filter keeps
        // the colour #fff but not the link, so example finds nothing there.
        var h = new ClipboardHistory();
        h.Load(
        [
            Text("hello World", 3, "notepad"),
            Text("https://example.com", 2) with { Pinned = true },
            Text("#fff", 1),
        ]);

        // Results are sorted ordinally before joining, so history order does not matter, and an
        // empty string means no match.
        Assert.Equal(expected, string.Join("|", h.Filter(query, filter).Select(e => e.Text).Order(StringComparer.Ordinal)));
    }

    [Fact]
    public void ClearKeepsPinnedAndRemoveReportsTheEntry()
    {
        var h = new ClipboardHistory();
        var dropped = new List<string?>();
        h.Dropped += (_, e) => dropped.Add(e.Text);
        h.Load([Text("pinned", 0) with { Pinned = true }, Text("a", 1), Text("b", 2)]);

        h.Clear(keepPinned: true);
        Assert.Equal(["pinned"], h.Items.Select(e => e.Text));
        // Clear reports the unpinned entries newest first, b before a.
        Assert.Equal(["b", "a"], dropped);

        // Remove also takes a pinned entry and raises Dropped for it.
        h.Remove(h.Items[0].Id);
        Assert.Empty(h.Items);
        Assert.Equal("pinned", dropped[^1]);
    }

    [Theory]
    [InlineData("", ClipKind.Text)]
    [InlineData("line1\nhttps://x.de", ClipKind.Text)]
    [InlineData("#abc", ClipKind.Color)]
    [InlineData("#A0b1C2", ClipKind.Color)]
    [InlineData("#a0b1c2d3", ClipKind.Color)]
    [InlineData("#abcd", ClipKind.Text)]
    [InlineData(" rgb(1, 2, 3) ", ClipKind.Color)]
    [InlineData("RGBA(255,0,0,0.5)", ClipKind.Color)]
    [InlineData("see https://x.de", ClipKind.Text)]
    [InlineData("http://x.de", ClipKind.Link)]
    [InlineData("https://x.de/a?b=1", ClipKind.Link)]
    [InlineData("ftp://files.x.de", ClipKind.Link)]
    [InlineData("mailto:a@b.de", ClipKind.Link)]
    [InlineData(@"C:\x", ClipKind.Text)]
    [InlineData("www.example.com", ClipKind.Link)]
    [InlineData("www.example", ClipKind.Text)]
    [InlineData("www..", ClipKind.Text)]
    public void ClassifyBranches(string text, ClipKind expected) =>
        Assert.Equal(expected, ClipClassifier.Classify(text));

    /// <summary>
    /// The prefix is 13 characters long, so length - 13 pads the string to exactly 2,048 or 2,049.
    /// 2,048 is the longest string still taken as a link.
    /// </summary>
    [Theory]
    [InlineData(2048, ClipKind.Link)]
    [InlineData(2049, ClipKind.Text)]
    public void ClassifyTreatsOverlongTextAsText(int length, ClipKind expected) =>
        Assert.Equal(expected, ClipClassifier.Classify("https://x.de/" + new string('a', length - 13)));

    // Formatting is kept only for real text, so pasting a link or colour never carries stray markup.
    [Theory]
    [InlineData("plain words", true)]
    [InlineData("https://x.de", false)]
    public void FromTextKeepsFormattingOnlyForText(string text, bool kept)
    {
        var e = ClipEntry.FromText(text, "app", "<b>x</b>", @"{\rtf1 x}");
        Assert.Equal(kept, e.Html is not null);
        Assert.Equal(kept, e.Rtf is not null);
    }

    [Fact]
    public void HashOfKeepsThePrefixAndTwelveBytes()
    {
        // The prefixed form is the prefix, a colon and 24 uppercase hex digits (twelve bytes). The
        // digest does not depend on the prefix, since t and f agree from position 2 on.
        var t = ClipClassifier.HashOf("t", "same");
        var f = ClipClassifier.HashOf("f", "same");
        Assert.Matches("^t:[0-9A-F]{24}$", t);
        Assert.Equal(t[2..], f[2..]);
        Assert.Matches("^[0-9A-F]{24}$", ClipClassifier.HashOf([1, 2, 3]));
        Assert.NotEqual(ClipClassifier.HashOf([1, 2, 3]), ClipClassifier.HashOf([1, 2, 4]));
    }

    /// <summary>
    /// Null gives an empty string, and whitespace runs collapse to single spaces with the ends
    /// trimmed. When cutting to max, abcdef at 3 gets the " …" marker, and the space left by the
    /// cut of abcd efgh at 5 is dropped before it. abc def at 3, cut just before a space, gets no
    /// marker.
    /// </summary>
    [Theory]
    [InlineData(null, 220, "")]
    [InlineData("  a \n\t b  ", 220, "a b")]
    [InlineData("abc def", 3, "abc")]
    [InlineData("abcdef", 3, "abc …")]
    [InlineData("abcd efgh", 5, "abcd …")]
    public void PreviewCollapsesAndCuts(string? text, int max, string expected) =>
        Assert.Equal(expected, ClipClassifier.Preview(text, max));

    /// <summary>
    /// 44 seconds ago and times in the future both read as just now. 50 seconds already counts as
    /// one minute, and 59.6 minutes rounds to 60 rather than switching to hours.
    /// </summary>
    [Theory]
    [InlineData(44, "gerade eben")]
    [InlineData(-600, "gerade eben")]
    [InlineData(50, "vor 1 Min.")]
    [InlineData(59.6 * 60, "vor 60 Min.")]
    public void AgoInSecondsAndMinutes(double secondsAgo, string expected) =>
        Assert.Equal(expected, ClipClassifier.Ago(T0.AddSeconds(-secondsAgo), T0));

    // Hours only on the same local day; across midnight it is "gestern", older ones a German date.
    [Theory]
    [InlineData(15, 12, 0, "vor 3 Std.")]
    [InlineData(1, 23, -1, "gestern")]
    [InlineData(15, 9, -3, "7. Mai")]
    public void AgoByLocalDay(int nowHour, int thenHour, int dayOffset, string expected)
    {
        // Both instants are built in local time and converted to UTC, so same-day and previous-day
        // are judged by the machine's own zone.
        var now = new DateTime(2026, 5, 10, nowHour, 0, 0, DateTimeKind.Local);
        var then = new DateTime(2026, 5, 10, thenHour, 0, 0, DateTimeKind.Local).AddDays(dayOffset);
        Assert.Equal(expected, ClipClassifier.Ago(then.ToUniversalTime(), now.ToUniversalTime()));
    }
}
