using XView.Abstractions;
using XView.Render.Layout;

namespace XView.App.Rendering;

/// <summary>한 프레임의 쪽 배치와 보이는 구간을 짓는다.</summary>
internal static partial class FrameComposer
{
    /// <summary>한 프레임의 자리를 짜고 채운 칸의 수를 돌려준다.</summary>
    /// <param name="book">그릴 책.</param>
    /// <param name="layouts">배치를 채울 칸(창이 잡아 준비한다).</param>
    /// <param name="pageVelocity">창이 잰 넘김 속도.</param>
    /// <param name="window">적재와 그림에 쓰는 보이는 구간.</param>
    public static int Compose(BookView book, Span<PageLayout> layouts, float pageVelocity, out PageWindow window)
    {
        ArgumentNullException.ThrowIfNull(book);

        // 적재기가 아는 쪽 크기를 스냅샷으로 맞춘다.
        book.Sizes.Sync(book.Provider);
        var sizes = book.Sizes.Sizes;
        if (sizes.IsEmpty)
        {
            window = default;
            return 0;
        }

        // 연결 보기는 쪽 크기가 바뀌면 띠의 길이를 다시 잰다.
        // The first strip starts at the book's page (the one it opened at, or the one the mode was
        // switched from), not at the strip's top.
        if (book.ModeKind == ViewModeKind.Webtoon
            && book.Webtoon.Sync(sizes, book.Sizes.Revision, StripWidthOf(sizes))
            && book.Webtoon.RelayoutCount == 1)
            book.Webtoon.ScrollTo(book.Webtoon.Extent.OffsetOf(book.CurrentIndex));

        // 연결 보기는 보던 자리를, 다른 보기는 지금 쪽을 기준으로 삼는다.
        var anchor = book.ModeKind == ViewModeKind.Webtoon ? book.Webtoon.Anchor : new(book.CurrentIndex, 0f);

        var mode = book.Mode;
        float viewportWidth = book.Viewport.ViewportDipWidth;
        float viewportHeight = book.Viewport.ViewportDipHeight;
        var orientation = book.Viewport.Orientation;
        var view = new ViewLayoutContext(sizes, 0,
            viewportWidth, viewportHeight,
            book.Viewport.Transform, orientation, book.Direction, anchor);
        mode.MeasureContent(in view, out float contentWidth, out float contentHeight);

        // 잰 본문 크기를 보기 틀에 알리고, 바뀐 변환으로 배치한다.
        book.Viewport.SetContentSize(contentWidth, contentHeight);
        // A scroll's page turn pans to the new page's edge only now that its size is known.
        if (book.PendingEdge != 0f)
        {
            book.Viewport.PanBy(0f, book.PendingEdge);
            book.PendingEdge = 0f;
        }

        var layoutView = new ViewLayoutContext(sizes, 0,
            viewportWidth, viewportHeight,
            book.Viewport.Transform, orientation, book.Direction, anchor);
        int layoutCount = mode.Layout(in layoutView, layouts, out VisibleRange visibleRange);

        // 보기 모드가 정한 지금 쪽을 책에 돌려준다.
        if (visibleRange.CurrentIndex >= 0)
            book.CurrentIndex = visibleRange.CurrentIndex;

        window = new PageWindow(
            currentIndex: Math.Max(0, visibleRange.CurrentIndex),
            visibleFirst: Math.Max(0, visibleRange.First),
            visibleLast: Math.Max(0, visibleRange.Last),
            direction: book.Direction,
            targetPixelWidth: book.Viewport.TargetPixelWidth,
            targetPixelHeight: book.Viewport.TargetPixelHeight,
            pageVelocity: pageVelocity,
            firstVisibleOffset: visibleRange.FirstOffset,
            intent: book.Intent);

        return layoutCount;
    }

    /// <summary>연결 보기 띠의 공통 폭: 크기를 아는 쪽 가운데 가장 넓은 쪽의 폭.</summary>
    /// <remarks>
    /// The widest page keeps its pixels at width fit, narrower pages are scaled up to it. Pages
    /// whose size is still unknown carry no width yet and are skipped; with none known the strip
    /// is one unit wide (Sync floors it there as well).
    /// </remarks>
    private static float StripWidthOf(ReadOnlySpan<PageSizeInfo> sizes)
    {
        float widest = 1f;
        foreach (ref readonly var info in sizes)
        {
            if (info.Confidence == PageSizeConfidence.Unknown) continue;
            SinglePageViewMode.MeasurePage(in info, out float width, out _);
            widest = MathF.Max(widest, width);
        }

        return widest;
    }
}
