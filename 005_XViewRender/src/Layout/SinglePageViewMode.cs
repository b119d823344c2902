using XView.Abstractions;
using XView.Render.Backend;

namespace XView.Render.Layout;

/// <summary>
/// One page, unpaired, top-anchored, with nothing else on screen.
/// </summary>
public sealed class SinglePageViewMode : IViewMode
{
    public ViewModeKind Kind => ViewModeKind.Single;

    public bool IsContinuous => false;

    /// <summary>
    /// Measures a page's displayed size in content units: its content box,
    /// scaled by the content scale. One shared definition, so the layout and
    /// <see cref="MeasureContent"/> never disagree about a page's size.
    /// </summary>
    public static void MeasurePage(in PageSizeInfo info, out float width, out float height)
    {
        // Full bounds and degenerate bounds both fall back to the whole page, so a zero-width crop
        // cannot produce a zero-width page.
        var bounds = info.ContentBounds.IsFull || info.ContentBounds.Width <= 0f || info.ContentBounds.Height <= 0f
            ? NormalizedRect.Full
            : info.ContentBounds;
        // The floor of one unit keeps later divisions and centring finite for zero or tiny sizes;
        // a 0×0 page measures 1×1.
        width = MathF.Max(1f, info.Size.Width * bounds.Width);
        height = MathF.Max(1f, info.Size.Height * bounds.Height);
    }

    public int Layout(in ViewLayoutContext context, Span<PageLayout> destination, out VisibleRange range)
    {
        int index = context.Anchor.PageIndex;
        // An anchor outside the supplied sizes produces no layout and an empty range rather than
        // reading a default size.
        if (destination.IsEmpty || !context.Contains(index))
        {
            range = VisibleRange.None;
            return 0;
        }

        var info = context.SizeOf(index);
        MeasurePage(in info, out var width, out var height);
        var source = SourceOf(in info);
        // The page is its own content box, so the orientation maps it within exactly its own
        // extent.
        destination[0] = new PageLayout(index, context.ToViewRect(0f, 0f, width, height, width, height), context.ToViewSource(in source), info.Traits);
        range = new VisibleRange(index, index, index, 0f);
        return 1;
    }

    public void MeasureContent(in ViewLayoutContext context, out float width, out float height)
    {
        int index = context.Anchor.PageIndex;
        // The 1×1 fallback matches MeasurePage's floor, so callers never receive a zero content
        // size.
        if (!context.Contains(index))
        {
            width = 1f;
            height = 1f;
            return;
        }

        var info = context.SizeOf(index);
        MeasurePage(in info, out width, out height);
    }

    /// <summary>
    /// The page's content bounds, or the whole page when the bounds are empty.
    /// </summary>
    private static NormalizedRect SourceOf(in PageSizeInfo info) =>
        info.ContentBounds.Width <= 0f || info.ContentBounds.Height <= 0f
            ? NormalizedRect.Full
            : info.ContentBounds;
}
