using XView.Abstractions;

namespace XView.Render.Layout;

/// <summary>
/// Decides which pages share a spread and which stand alone.
///
/// <para>This is the single place pairing happens, and it is shared: the
/// spread <see cref="SpreadViewMode"/> lays out from it, and other callers
/// use <see cref="PairContaining"/> to find a page's partner.</para>
///
/// <para><b>Pairing decisions are a pure function of the sizes and the
/// options</b> — never of the viewport.</para>
/// </summary>
public static partial class SpreadPairing
{
    /// <summary>
    /// Partitions <paramref name="sizes"/> into pairs in document order,
    /// writing them to <paramref name="destination"/>.
    /// </summary>
    /// <returns>The number of pairs written.</returns>
    public static int Build(
        ReadOnlySpan<PageSizeInfo> sizes,
        in SpreadOptions options,
        Span<PagePair> destination)
    {
        int produced = 0;
        int index = 0;
        while (index < sizes.Length && produced < destination.Length)
            destination[produced++] = NextPair(sizes, in options, ref index);
        return produced;
    }

    /// <summary>
    /// The pair that holds <paramref name="pageIndex"/>, as content indices.
    /// For a solo page the partner is <c>-1</c>.
    /// </summary>
    public static PagePair PairContaining(
        ReadOnlySpan<PageSizeInfo> sizes,
        in SpreadOptions options,
        int pageIndex)
    {
        // The unsigned cast rejects negative indices and indices past the end in one comparison.
        if ((uint)pageIndex >= (uint)sizes.Length)
            return PagePair.Solo(pageIndex);

        int index = 0;
        // Pairing is re-derived from the start each time, because a page's partner depends on
        // every pairing decision before it; this is linear in the page count.
        while (index < sizes.Length)
        {
            var pair = NextPair(sizes, in options, ref index);
            if (pair.Contains(pageIndex))
                return pair;
        }

        // Reached only if no pair claims the page, so the page is reported alone rather than
        // failing.
        return PagePair.Solo(pageIndex);
    }

    /// <summary>
    /// True when two adjacent pages may share a spread under the given rules.
    /// </summary>
    public static bool CanPair(in PageSizeInfo first, in PageSizeInfo second, bool allowSpanningPair)
    {
        // Tiled or solo-only pages never pair even when spanning pairs are allowed, because this
        // check runs first.
        if (IsSoloOnly(first.Traits) || IsSoloOnly(second.Traits))
            return false;

        if (allowSpanningPair)
            return true;

        // A square page counts as portrait and can pair; a single landscape page on either side
        // keeps the pair apart.
        return IsPortrait(first.Size) && IsPortrait(second.Size);
    }

    private static bool IsSoloOnly(PageTraits traits) =>
        (traits & (PageTraits.RequiresSoloDisplay | PageTraits.NeedsTiling)) != 0;

    private static bool IsPortrait(PageDimensions size) => size.Height >= size.Width;
}
