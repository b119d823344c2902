/*
 * Checks how pages are grouped into spreads: SpreadPairing.Build fills a caller's buffer and
 * returns the count used, SpreadViewMode.Layout places the pair holding the anchor page, and
 * PairContaining must agree with Build for every page. The cases share a seven-page book whose
 * page 3 is a double spread, and -1 marks an empty second slot.
 */
using XView.Abstractions;
using XView.Render.Layout;
using XView.Render.Viewport;

namespace XView.Render.Tests;

public class SpreadPairingTests
{
    // A cover, two pages, a double-page spread (landscape), three pages.
    static readonly PageSizeInfo[] Book =
    [
        Page(1000, 1500), Page(1000, 1500), Page(1000, 1500), Page(2000, 1500, PageTraits.DoubleSpread),
        Page(1000, 1500), Page(1000, 1500), Page(1000, 1500),
    ];

    static PageSizeInfo Page(int width, int height, PageTraits traits = PageTraits.None) =>
        new(new PageDimensions(width, height), PageSizeConfidence.Exact, traits, NormalizedRect.Full);

    static PagePair[] Build(PageSizeInfo[] sizes, SpreadOptions options)
    {
        // One slot per page is enough because each pair holds at least one page, and the returned
        // count trims off the unused tail.
        var pairs = new PagePair[sizes.Length];
        return pairs[..SpreadPairing.Build(sizes, in options, pairs)];
    }

    [Theory]
    [InlineData(ReadingDirection.LeftToRight)]
    [InlineData(ReadingDirection.RightToLeft)]
    public void SpreadModePlacesTheCoverAloneAndPairsInReadingOrder(ReadingDirection direction)
    {
        var mode = new SpreadViewMode();
        var layouts = new PageLayout[2];

        // Anchor page 2 lies in pair (1, 2), so both pages are placed and page 1, the first page
        // of the pair, is reported as current.
        int count = mode.Layout(Context(direction, anchor: 2), layouts, out var range);

        Assert.Equal(2, count);
        Assert.Equal((1, 1, 2), (range.CurrentIndex, range.First, range.Last));
        Assert.Equal((1, 2), (layouts[0].Index, layouts[1].Index));
        // The first page of the pair is on the left when reading left to right, on the right otherwise.
        float expectedFirstX = direction == ReadingDirection.LeftToRight ? 0f : 1000f;
        Assert.Equal(expectedFirstX, layouts[0].Destination.X);
        Assert.Equal(1000f - expectedFirstX, layouts[1].Destination.X);

        // The cover at anchor 0 and the double spread at anchor 3 are each laid out alone.
        Assert.Equal(1, mode.Layout(Context(direction, anchor: 0), layouts, out range));
        Assert.Equal(1, mode.Layout(Context(direction, anchor: 3), layouts, out range));
        Assert.Equal((3, 3), (range.First, range.Last));
    }

    static ViewLayoutContext Context(ReadingDirection direction, int anchor) =>
        new(Book, 0, 2000f, 1500f, ViewportTransform.Identity, UserOrientation.None, direction,
            new ScrollAnchor(anchor, 0f));

    [Fact]
    public void PairingFollowsTheOptionsAndResumesAfterASpread()
    {
        Assert.Equal([new(0, -1), new(1, 2), new(3, -1), new(4, 5), new(6, -1)], Build(Book, SpreadOptions.Default));
        // Without a lone cover, pairing starts at page 0, and page 2 stays single because its
        // neighbour is the spread.
        Assert.Equal([new(0, 1), new(2, -1), new(3, -1), new(4, 5), new(6, -1)],
            Build(Book, new SpreadOptions(CoverAlone: false, ShiftByOne: false, AllowSpanningPair: false)));

        var shifted = new SpreadOptions(CoverAlone: true, ShiftByOne: true, AllowSpanningPair: false);
        PagePair[] pairs = Build(Book, shifted);
        // Shifting by one leaves page 1 alone after the cover, so page 2 also has no partner
        // before the spread.
        Assert.Equal([new(0, -1), new(1, -1), new(2, -1), new(3, -1), new(4, 5), new(6, -1)], pairs);
        // PairContaining re-derives the same partition for every page.
        for (int page = 0; page < Book.Length; page++)
            Assert.Contains(SpreadPairing.PairContaining(Book, in shifted, page), pairs);
    }

    [Fact]
    public void SpanningPairsStillLeaveTiledPagesAlone()
    {
        PageSizeInfo[] book = [.. Book];
        book[5] = Page(9000, 12000, PageTraits.NeedsTiling);
        var spanning = new SpreadOptions(CoverAlone: true, ShiftByOne: false, AllowSpanningPair: true);

        // Spanning lets the spread at 3 take page 4 as its partner, but the tiled page 5 stays
        // single, which leaves page 6 alone too.
        Assert.Equal([new(0, -1), new(1, 2), new(3, 4), new(5, -1), new(6, -1)], Build(book, spanning));
    }
}
