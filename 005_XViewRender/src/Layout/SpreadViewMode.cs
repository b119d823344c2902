using XView.Abstractions;
using XView.Render.Backend;

namespace XView.Render.Layout;

/// <summary>
/// Pairs pages into spreads, placing the two pages side by side in reading
/// order: left to right, or reversed for
/// <see cref="ReadingDirection.RightToLeft"/>.
///
/// <para>Each spread is laid out with one shared content box, so when the two
/// pages have different geometry the pair still scales and turns as a
/// unit.</para>
/// </summary>
public sealed class SpreadViewMode : IViewMode
{
    /// <summary>Space between the two pages of a spread, in content units.</summary>
    public float Gutter { get; set; }

    public SpreadOptions Options { get; set; } = SpreadOptions.Default;

    public ViewModeKind Kind => ViewModeKind.Spread;

    public bool IsContinuous => false;

    public int Layout(in ViewLayoutContext context, Span<PageLayout> destination, out VisibleRange range)
    {
        range = VisibleRange.None;
        // With no sizes, PairContaining would return a solo pair for the anchor and SizeOf would
        // then give default sizes, so this returns early.
        if (destination.IsEmpty || context.Sizes.IsEmpty)
            return 0;

        var options = Options;
        // Pairing works on indices relative to the supplied sizes, so the anchor is shifted down
        // by FirstIndex here and the result is shifted back below.
        var pair = SpreadPairing.PairContaining(
            context.Sizes,
            in options,
            context.Anchor.PageIndex - context.FirstIndex);

        int first = pair.First + context.FirstIndex;
        // The -1 of a solo pair is kept rather than offset, since adding FirstIndex could turn it
        // into a real page index.
        int second = pair.IsSolo ? -1 : pair.Second + context.FirstIndex;

        // Measure both pages first so the spread shares one transform and both
        // pages are centred to a common height.
        Measure(in context, first, second, out var firstWidth, out var secondWidth, out var contentHeight);

        float contentWidth = firstWidth + (second < 0 ? 0f : Gutter + secondWidth);
        bool ltr = context.Direction != ReadingDirection.RightToLeft;

        // The first page sits at x=0 under LTR and at the right edge under RTL.
        float firstX = ltr ? 0f : contentWidth - firstWidth;
        // Under LTR the second page's right edge meets the content edge; with a gutter of 10 and
        // widths 100 and 120, contentWidth is 230 and the second page starts at 110.
        float secondX = ltr ? contentWidth - secondWidth : 0f;

        // Each Emit gets the running count, so a full destination drops the second page instead of
        // overwriting the first.
        int count = Emit(in context, destination, first, firstX, contentWidth, contentHeight, 0);

        if (second >= 0)
            count = Emit(in context, destination, second, secondX, contentWidth, contentHeight, count);

        // Under RTL the reading order and the index order differ, so lo and hi are ordered
        // explicitly while CurrentIndex stays the first page in reading order.
        int lo = Math.Min(first, second < 0 ? first : second);
        int hi = Math.Max(first, second < 0 ? first : second);
        range = new VisibleRange(first, lo, hi, 0f);
        return count;
    }

    public void MeasureContent(in ViewLayoutContext context, out float width, out float height)
    {
        if (context.Sizes.IsEmpty)
        {
            width = 1f;
            height = 1f;
            return;
        }

        var options = Options;
        var pair = SpreadPairing.PairContaining(
            context.Sizes,
            in options,
            context.Anchor.PageIndex - context.FirstIndex);

        int first = pair.First + context.FirstIndex;
        int second = pair.IsSolo ? -1 : pair.Second + context.FirstIndex;

        // This uses the same pairing and measurement as Layout, so the measured size always equals
        // the laid-out spread.
        Measure(in context, first, second, out var firstWidth, out var secondWidth, out height);
        width = firstWidth + (second < 0 ? 0f : Gutter + secondWidth);
    }

    private static void Measure(
        in ViewLayoutContext context,
        int first,
        int second,
        out float firstWidth,
        out float secondWidth,
        out float contentHeight)
    {
        var firstInfo = context.SizeOf(first);
        SinglePageViewMode.MeasurePage(in firstInfo, out firstWidth, out var firstHeight);

        if (second < 0)
        {
            secondWidth = 0f;
            contentHeight = firstHeight;
            return;
        }

        var secondInfo = context.SizeOf(second);
        SinglePageViewMode.MeasurePage(in secondInfo, out secondWidth, out var secondHeight);
        // The taller page sets the height; the shorter one is centred within it by Emit.
        contentHeight = MathF.Max(firstHeight, secondHeight);
    }

    /// <summary>
    /// Emits one page of a spread. Both pages of a spread are centred to a
    /// common height, so a short page sits opposite a tall one rather than
    /// being top-anchored and leaving a ragged bottom edge.
    /// </summary>
    private static int Emit(
        in ViewLayoutContext context,
        Span<PageLayout> destination,
        int index,
        float contentX,
        float contentWidth,
        float contentHeight,
        int count)
    {
        // An index outside the context is skipped rather than drawn with a default size.
        if (count >= destination.Length || !context.Contains(index))
            return count;

        var info = context.SizeOf(index);
        SinglePageViewMode.MeasurePage(in info, out var width, out var height);

        // Centre shorter pages on the spread's content height.
        float contentY = (contentHeight - height) * 0.5f;

        var destRect = context.ToViewRect(contentX, contentY, width, height, contentWidth, contentHeight);
        // This applies the same empty-bounds fallback as SinglePageViewMode's source, so both
        // modes crop identically.
        var source = info.ContentBounds.Width <= 0f || info.ContentBounds.Height <= 0f ? NormalizedRect.Full : info.ContentBounds;
        destination[count] = new PageLayout(index, destRect, context.ToViewSource(in source), info.Traits);
        return count + 1;
    }
}
