/*
 * Checks how ComparePartnerExtractor.Extract picks the file to compare against a dropped path.
 * Each test builds a throwaway book in its own temporary folder and asks for the entry that
 * matches the page now shown. An archive hit is written out as its own file, and the choice goes
 * by match kind: exact entry path, then bare file name, then stem. A plain image is taken as it
 * stands, and a book or path with no usable page gives a failed partner with kind None.
 */
using System.IO.Compression;
using System.Text;
using XView.App.Compare;

namespace XView.App.Tests;

/// <summary>Choosing the partner of a drop comparison, as MainWindow's CompareWithDroppedAsync does.</summary>
public sealed class CompareTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder, and Dispose
    /// removes it with everything written into it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("xview-compare-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Book(params (string Name, byte Mark)[] entries)
    {
        // Every call writes the same path. The delete comes first because ZipArchiveMode.Create
        // opens with FileMode.CreateNew and would throw on an existing file.
        string path = Path.Combine(_root, "dropped.cbz");
        File.Delete(path);
        using ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, mark) in entries)
        {
            using Stream stream = zip.CreateEntry(name).Open();
            // Each entry holds its mark byte three times, so the bytes that reach the work folder
            // show which entry was picked.
            stream.Write([mark, mark, mark]);
        }
        return path;
    }

    /// <summary>
    /// For "002.jpg" no entry has that exact path, so ch1/002.jpg (mark 1) wins by file name, and
    /// its __MACOSX copy with the same name is passed over. The stem row expects mark 2, the bytes
    /// of other/002.webp.
    /// </summary>
    [Theory]
    [InlineData("ch1/002.jpg", ComparePartnerMatchKind.ExactEntry, 1)]
    [InlineData("002.jpg", ComparePartnerMatchKind.FileName, 1)]
    [InlineData("ch9/002.png", ComparePartnerMatchKind.Stem, 2)]
    public void TheSurestSameNamedPageIsWrittenIntoTheWorkFolder(string current, ComparePartnerMatchKind kind, byte mark)
    {
        // The weaker matches come first in the archive, so the choice goes by kind, not position;
        // the resource-fork copy is never a page.
        string dropped = Book(("__MACOSX/ch1/002.jpg", 7), ("other/002.webp", 2), ("ch1/001.webp", 9), ("ch1/002.jpg", 1));
        // The work folder is kept apart from the book's folder, so the directory check below shows
        // the partner was written there.
        string work = Directory.CreateDirectory(Path.Combine(_root, "work")).FullName;

        ComparePartner partner = ComparePartnerExtractor.Extract(dropped, current, work);

        // Failure is the assertion message, so a failed run shows the extractor's reason.
        Assert.True(partner.IsSuccess, partner.Failure);
        Assert.Equal(kind, partner.MatchKind);
        Assert.Equal(work, Path.GetDirectoryName(partner.Path));
        Assert.Equal(new[] { mark, mark, mark }, File.ReadAllBytes(partner.Path));
    }

    [Fact]
    public void ALegacyKoreanNamedPageIsFoundUnderTheNameTheViewerShows()
    {
        // No UTF-8 flag: the names are CP949 bytes, which the viewer decodes as CP949.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        string dropped = Path.Combine(_root, "legacy.cbz");
        // GetEncoding(949) works only after the provider above is registered. Passing it to Open
        // writes the entry names in that code page.
        using (ZipArchive zip = ZipFile.Open(dropped, ZipArchiveMode.Create, Encoding.GetEncoding(949)))
        {
            using Stream stream = zip.CreateEntry("가/002.png").Open();
            stream.Write([5]);
        }

        // The current page is given as decoded text, so an ExactEntry result means the stored
        // CP949 name was decoded before it was compared.
        ComparePartner partner = ComparePartnerExtractor.Extract(dropped, "가/002.png", _root);

        Assert.Equal(ComparePartnerMatchKind.ExactEntry, partner.MatchKind);
    }

    [Fact]
    public void AnImageIsItsOwnPartnerAndAnArchiveWithoutTheNameFails()
    {
        string image = Path.Combine(_root, "page.png");
        File.WriteAllBytes(image, [1]);
        // The current page name "x.jpg" differs from the image, yet it still matches as Direct:
        // for a plain image the name is not needed.
        Assert.Equal(ComparePartnerMatchKind.Direct, ComparePartnerExtractor.Extract(image, "x.jpg", _root).MatchKind);

        // The book holds only a/001.jpg, which matches "002.jpg" by no kind at all.
        ComparePartner none = ComparePartnerExtractor.Extract(Book(("a/001.jpg", 1)), "002.jpg", _root);
        Assert.False(none.IsSuccess);
        Assert.Equal(ComparePartnerMatchKind.None, none.MatchKind);
        // This path was never created and is not an image, so it fails too.
        Assert.False(ComparePartnerExtractor.Extract(Path.Combine(_root, "notes.txt"), "002.jpg", _root).IsSuccess);
    }
}
