/*
 * Contract for a page layout mode: fills page layouts, reports the visible range and measures the
 * whole content.
 */
using XView.Abstractions;

namespace XView.Render.Layout;

public interface IViewMode
{
    ViewModeKind Kind { get; }

    bool IsContinuous { get; }

    int Layout(in ViewLayoutContext context, Span<PageLayout> destination, out VisibleRange range);

    /// <summary>콘텐츠 전체 크기.</summary>
    void MeasureContent(in ViewLayoutContext context, out float width, out float height);
}

public enum ViewModeKind
{
    Single,
    Spread,
    Webtoon,
}
