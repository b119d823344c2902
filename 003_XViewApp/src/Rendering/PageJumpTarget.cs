namespace XView.App.Rendering;

/// <summary>
/// The absolute index a page jump should reach, given where it began.
/// </summary>
/// <remarks>
/// <para>
/// Held as an absolute target rather than a per-frame delta, so the whole gap can be
/// crossed in a single step.
/// </para>
/// </remarks>
internal static class PageJumpTarget
{
    /// <summary>Pages crossed by a long jump.</summary>
    public const int LongJump = 10;

    /// <summary>Pages crossed by an intermediate jump.</summary>
    public const int ShortJump = 5;

    /// <summary>
    /// <paramref name="currentIndex"/> moved by the largest tier that still fits.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The index is first clamped into the book. When fewer than <see cref="ShortJump"/>
    /// pages remain in the chosen direction, the jump stops at the first or last page.
    /// </para>
    /// </remarks>
    public static int Resolve(int currentIndex, int pageCount, bool forward)
    {
        // An empty or negative page count always resolves to index 0.
        if (pageCount <= 0)
        {
            return 0;
        }

        var last = pageCount - 1;
        // An out-of-range start is pulled in first, so the result is always a valid index.
        var index = Math.Clamp(currentIndex, 0, last);

        // How far this direction can move before reaching the end of the book.
        var remaining = forward ? last - index : index;
        // For example, with 7 pages left the step is 5; with 3 left it is 3 and lands on the end;
        // with 0 left the index stays put.
        var step = remaining >= LongJump ? LongJump : remaining >= ShortJump ? ShortJump : remaining;

        return forward ? index + step : index - step;
    }
}
