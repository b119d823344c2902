using XView.Abstractions;

namespace XView.Render.Layout;

public static partial class SpreadPairing
{
    /// <summary>
    /// The pair that starts at <paramref name="index"/>; moves <paramref name="index"/> past it.
    /// The leading pages stand alone (the cover, and one more page when the pairing is shifted
    /// by one); after them a page pairs with the next one whenever <see cref="CanPair"/> allows,
    /// and a page that cannot pair stands alone, so the pairing resumes right after a spread.
    /// </summary>
    private static PagePair NextPair(ReadOnlySpan<PageSizeInfo> sizes, in SpreadOptions options, ref int index)
    {
        int first = index;
        int leadingSolo = (options.CoverAlone ? 1 : 0) + (options.ShiftByOne ? 1 : 0);
        if (first >= leadingSolo && first + 1 < sizes.Length
            && CanPair(in sizes[first], in sizes[first + 1], options.AllowSpanningPair))
        {
            index = first + 2;
            return new PagePair(first, first + 1);
        }

        index = first + 1;
        return PagePair.Solo(first);
    }
}
