using System.Collections.Generic;
using XView.Abstractions;

namespace XView.Core.Raster;

/// <summary>
/// The set of pages a tiled write publishes. Level 0 is always the source extent, so even
/// a tiny input publishes one page rather than none. Each further page halves the width
/// and height of its predecessor, rounded up, and the ladder stops before a page whose
/// width or height would be below 128 px. Nothing here has a side effect, so a caller may
/// build the ladder before it knows the write will succeed.
///
/// The page count is bounded by log2 of the long edge, at most 31 for a positive int;
/// the hard limit below sits above that so it is a guard rather than an expected exit.
/// </summary>
internal static class TilePyramidLadder
{
    private const int MinExtent = 128;

    private const int MaxLevels = 32;

    public static IReadOnlyList<PageDimensions> Build(int width, int height)
    {
        // A non-positive extent yields no pages at all.
        if (width <= 0 || height <= 0)
        {
            return [];
        }

        List<PageDimensions> pages = [new PageDimensions(width, height)];

        for (int level = 1; level < MaxLevels; level++)
        {
            // Rounding up keeps an odd edge covered; 1001 becomes 501, then 251, then 126, which
            // stops the ladder.
            int nextWidth = CeilingHalf(pages[level - 1].Width);
            int nextHeight = CeilingHalf(pages[level - 1].Height);

            // Either edge below 128 ends the ladder, so a wide but short image stays with few
            // levels.
            if (nextWidth < MinExtent || nextHeight < MinExtent)
            {
                break;
            }

            pages.Add(new PageDimensions(nextWidth, nextHeight));
        }

        return pages;
    }

    /// <summary>
    /// value + 1 cannot overflow here because width and height only shrink from a positive int
    /// below int.MaxValue in practice; int.MaxValue would wrap.
    /// </summary>
    private static int CeilingHalf(int value) => (value + 1) / 2;
}
