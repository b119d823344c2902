/*
 * Tests WebtoonViewMode, which stacks pages into one strip scaled to the strip width and holds the
 * scroll position as a ScrollAnchor of page and fraction. Sync rebuilds the offsets when the size
 * revision or the width changes and moves ScrollY to keep that anchor, and Layout then places only
 * the pages that cross the view.
 */
using XView.Abstractions;
using XView.Render.Layout;
using XView.Render.Viewport;

namespace XView.Render.Tests;

public class WebtoonTests
{
    static PageSizeInfo Page(int width, int height, NormalizedRect bounds) =>
        new(new PageDimensions(width, height), PageSizeConfidence.Exact, PageTraits.None, bounds);

    [Fact]
    public void StripOffsetsFollowEachPageAndTheAnchorSurvivesARelayout()
    {
        // A page cropped to its top half, a page whose size is not known yet, a wide page.
        PageSizeInfo[] sizes =
        [
            Page(100, 400, new NormalizedRect(0f, 0f, 1f, 0.5f)),
            default,
            Page(200, 100, NormalizedRect.Full),
        ];
        var mode = new WebtoonViewMode();

        // Page 0 is 400 tall but cropped to half, so it takes 200; the unknown page takes 100;
        // page 2, scaled from 200 to 100 wide, is 50 tall.
        Assert.True(mode.Sync(sizes, sizeRevision: 1, stripWidth: 100f));
        Assert.Equal([0f, 200f, 300f], [mode.Extent.OffsetOf(0), mode.Extent.OffsetOf(1), mode.Extent.OffsetOf(2)]);
        Assert.Equal(350f, mode.Extent.TotalHeight);

        mode.ScrollTo(250f);
        Assert.Equal(new ScrollAnchor(1, 0.5f), mode.Anchor);

        // The unknown page's size arrives: the reader stays halfway down the same page.
        sizes[1] = Page(100, 300, NormalizedRect.Full);
        // Page 1 is now 300 tall, so the anchor gives 200 + 0.5 × 300 = 350.
        Assert.True(mode.Sync(sizes, sizeRevision: 2, stripWidth: 100f));
        Assert.Equal(350f, mode.ScrollY);
        Assert.False(mode.Sync(sizes, sizeRevision: 2, stripWidth: 100f));

        var layouts = new PageLayout[4];
        var context = new ViewLayoutContext(sizes, 0, 100f, 200f, ViewportTransform.Identity, UserOrientation.None,
            ReadingDirection.TopToBottom, mode.Anchor);
        // The 200-tall view covers 350 to 550: page 1 (200 to 500) starts 150 above it, page 2
        // (500 to 550) starts at 150, and page 0 is out of view.
        int count = mode.Layout(in context, layouts, out var range);

        Assert.Equal(2, count);
        Assert.Equal((1, 2), (layouts[0].Index, layouts[1].Index));
        Assert.Equal((-150f, 300f), (layouts[0].Destination.Y, layouts[0].Destination.Height));
        Assert.Equal((150f, 50f), (layouts[1].Destination.Y, layouts[1].Destination.Height));
        Assert.Equal((1, 2, 0.5f), (range.First, range.Last, range.FirstOffset));

        // A wider strip doubles every height; the anchor still holds.
        Assert.True(mode.Sync(sizes, sizeRevision: 2, stripWidth: 200f));
        Assert.Equal(700f, mode.ScrollY);
        // Three of the four Syncs changed the layout, and the count matches them.
        Assert.Equal(3, mode.RelayoutCount);
    }

    [Fact]
    public void PagingPastTheEndKeepsTheLastPageAtTheBottomOfTheView()
    {
        PageSizeInfo[] sizes = Enumerable.Repeat(Page(1200, 1600, NormalizedRect.Full), 6).ToArray();
        var mode = new WebtoonViewMode();
        mode.Sync(sizes, sizeRevision: 1, stripWidth: 1200f);
        // Fourteen screens of 800 down a 9600-unit strip, as the page key steps in webtoon view.
        for (int step = 0; step < 14; step++) mode.ScrollBy(800f);

        var layouts = new PageLayout[4];
        var context = new ViewLayoutContext(sizes, 0, 1200f, 800f, ViewportTransform.Identity, UserOrientation.None,
            ReadingDirection.TopToBottom, mode.Anchor);
        int count = mode.Layout(in context, layouts, out _);

        // The 9600-unit strip stops scrolling at 8800, so the last page's top sits 800 above the
        // view.
        Assert.Equal((5, -800f), (layouts[count - 1].Index, layouts[count - 1].Destination.Y));
    }
}
