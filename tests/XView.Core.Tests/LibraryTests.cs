/*
 * Tests that BookNeighborhoodCache lists an opened book's siblings in natural order, leaving out
 * non-book files, and that the list steps forward and back and keeps its position when the current
 * entry is removed.
 */
using XView.Core.Library;

namespace XView.Core.Tests;

public sealed class LibraryTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("xview-library-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task SiblingBooksListInNaturalOrderAndStep()
    {
        // notes.txt must be left out, and natural order must place "vol 10" after "vol 2", whereas
        // an ordinal sort would put it first.
        foreach (string name in new[] { "vol 10.cbz", "vol 2.cbz", "vol 1.cbz", "notes.txt" })
        {
            File.WriteAllText(Path.Combine(_dir, name), name);
        }

        BookNeighborhoodResult result = await new BookNeighborhoodCache().GetAsync(Path.Combine(_dir, "vol 2.cbz"), FolderListExtensions.Default, CancellationToken.None);

        BookNeighborhood list = result.Neighborhood;
        Assert.Equal(["vol 1.cbz", "vol 2.cbz", "vol 10.cbz"], list.Names);
        Assert.True(list.TryGetNext(out string? next));
        Assert.Equal(Path.Combine(_dir, "vol 10.cbz"), next);
        Assert.True(list.TryGetPrevious(out string? previous));
        Assert.Equal(Path.Combine(_dir, "vol 1.cbz"), previous);
        // Making the last book current leaves no next book.
        Assert.False(list.WithCurrent(next).HasNext);

        // Removing the current book keeps its slot: next is the book that followed it.
        BookNeighborhood removed = list.WithoutEntry("vol 2.cbz");
        Assert.True(removed.TryGetNext(out string? after));
        Assert.Equal(Path.Combine(_dir, "vol 10.cbz"), after);
        Assert.True(removed.TryGetPrevious(out string? before));
        Assert.Equal(Path.Combine(_dir, "vol 1.cbz"), before);
    }
}
