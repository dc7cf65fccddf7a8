/*
 * Checks how shelf entries are built from paths and text, how duplicates are recognised, and the
 * ShelfDrop helpers for link detection, first-line shortening and size labels. Assertions compare
 * tuples, so one check covers several properties at once.
 */
using WinNotch.Modules.Shelf;
using Xunit;

namespace WinNotch.Tests;

public class ShelfTests
{
    [Fact]
    public void ForPath_GivesFolderOnlyForAnExistingDirectory_AndKeepsOwned()
    {
        // ForPath consults the file system, so a real temporary directory is used, and finally
        // deletes it with its file even when an assertion fails.
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var file = Path.Combine(dir.FullName, "bericht.pdf");
            File.WriteAllText(file, "x");

            var folder = ShelfItem.ForPath(dir.FullName);
            var existing = ShelfItem.ForPath(file, owned: true);
            var missing = ShelfItem.ForPath(Path.Combine(dir.FullName, "weg.txt"));

            Assert.Equal(ShelfKind.Folder, folder.Kind);
            Assert.Equal((ShelfKind.File, true, true, "bericht.pdf"), (existing.Kind, existing.Owned, existing.Exists, existing.Name));
            // A path that does not exist falls back to File with Exists false, not Folder.
            Assert.Equal((ShelfKind.File, false), (missing.Kind, missing.Exists));
        }
        finally { dir.Delete(recursive: true); }
    }

    [Theory]
    [InlineData("  https://www.example.de/docs/ \r\n", ShelfKind.Link, "https://www.example.de/docs/", "example.de/docs")]
    [InlineData("mailto:a@b.de", ShelfKind.Link, "mailto:a@b.de", "a@b.de")]
    [InlineData("\n  Einkauf: Milch  \nBrot", ShelfKind.Text, "Einkauf: Milch  \nBrot", "Einkauf: Milch")]
    public void ForText_DetectsLinksOnTheRawText_StoresItTrimmed_AndNamesIt(string raw, ShelfKind kind, string text, string name)
    {
        var item = ShelfItem.ForText(raw);

        Assert.Equal((kind, text, name, true), (item.Kind, item.Text, item.Name, item.Exists));
    }

    [Fact]
    public void SameAs_NeedsTheSameKind_PathsIgnoreCase_TextIsExact()
    {
        var file = new ShelfItem { Kind = ShelfKind.File, Path = "/a/Bericht.pdf" };
        var text = ShelfItem.ForText("Hallo");

        Assert.True(file.SameAs(new ShelfItem { Kind = ShelfKind.File, Path = "/A/bericht.PDF" }));
        Assert.False(file.SameAs(new ShelfItem { Kind = ShelfKind.Folder, Path = "/a/Bericht.pdf" }));
        // Text matches after trimming but case-sensitively, and a Link does not equal a Text item
        // holding the same string.
        Assert.True(text.SameAs(ShelfItem.ForText(" Hallo ")));
        Assert.False(text.SameAs(ShelfItem.ForText("hallo")));
        Assert.False(ShelfItem.ForText("https://x.de").SameAs(new ShelfItem { Kind = ShelfKind.Text, Text = "https://x.de" }));
    }

    /// <summary>
    /// Surrounding spaces are tolerated, but a missing scheme, an embedded space or a scheme-like
    /// note is rejected.
    /// </summary>
    [Theory]
    [InlineData("https://x.de/a?b=1", true)]
    [InlineData(" ftp://x.de ", true)]
    [InlineData("www.x.de", false)]
    [InlineData("https://x.de mehr Text", false)]
    [InlineData("Notiz:Milch", false)]
    [InlineData("/home/nutzer/datei.txt", false)]
    [InlineData("   ", false)]
    public void IsLink_AcceptsOnlyAbsoluteWebOrMailUris(string text, bool expected) =>
        Assert.Equal(expected, ShelfDrop.IsLink(text));

    [Fact]
    public void FirstLine_CutsAtMaxWithAnEllipsis()
    {
        var sixty = new string('a', 60);

        Assert.Equal(sixty, ShelfDrop.FirstLine(sixty, 60));
        // 61 characters against a limit of 60 give 59 plus the ellipsis, so the result is exactly
        // 60 long.
        Assert.Equal(new string('a', 59) + "…", ShelfDrop.FirstLine(sixty + "b", 60));
        Assert.Equal("", ShelfDrop.FirstLine(" \n ", 60));
    }

    /// <summary>
    /// 1024 bytes shows as KB without decimals, while 1.5 MiB and 1 GiB get one decimal with a
    /// comma.
    /// </summary>
    [Theory]
    [InlineData(1023L, "1023 B")]
    [InlineData(1024L, "1 KB")]
    [InlineData(1572864L, "1,5 MB")]
    [InlineData(1L << 30, "1,0 GB")]
    public void Size_UsesBinaryUnitsAndTheGermanComma(long bytes, string expected) =>
        Assert.Equal(expected, ShelfDrop.Size(bytes));
}
