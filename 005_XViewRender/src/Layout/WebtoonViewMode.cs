/*
 * Keeps a continuous vertical strip of pages whose heights come from WebtoonExtent prefix sums,
 * plus one scroll offset in strip units. Sync rebuilds the extent only when the size revision,
 * page count or strip width changes, and carries the scroll position across through a page anchor.
 * Layout then clamps that offset to the last full screen and walks pages from the one at the top
 * until one starts below the view. It maps each page through the orientation and a scroll
 * transform into view rectangles and reports the visible range. Until Sync has filled the extent,
 * Layout writes nothing.
 */
using XView.Abstractions;
using XView.Render.Backend;
using XView.Render.Viewport;

namespace XView.Render.Layout
{
    /// <summary>Continuous vertical strip view model over real intrinsic page sizes.</summary>
    public sealed class WebtoonViewMode : IViewMode
    {
        readonly WebtoonExtent _extent = new();
        /// <summary>
        /// Starting at int.MinValue makes the first Sync rebuild for any other revision.
        /// </summary>
        int _revision = int.MinValue;
        /// <summary>
        /// Measured in strip units, not view pixels; Layout divides the view height by zoom to
        /// compare against it.
        /// </summary>
        float _scrollY;
        int _relayoutCount;

        public ViewModeKind Kind => ViewModeKind.Webtoon;
        public bool IsContinuous => true;
        public WebtoonExtent Extent => _extent;
        public float ScrollY => _scrollY;
        public ScrollAnchor Anchor => _extent.AnchorAt(_scrollY);
        /// <summary>Rebuild count; a rotation, resize or size-table revision increments it once.</summary>
        public int RelayoutCount => _relayoutCount;

        /// <summary>
        /// Rebuilds only when the immutable revision changes. Non-regression:
        /// scroll is restored from the pre-relayout anchor, so O(log n) lookup
        /// replaces the old linear search with no position discontinuity.
        /// </summary>
        public bool Sync(ReadOnlySpan<PageSizeInfo> sizes, int sizeRevision, float stripWidth)
        {
            float normalizedWidth = MathF.Max(1f, stripWidth);
            if (_revision == sizeRevision && _extent.Count == sizes.Length
                && _extent.StripWidth == normalizedWidth)
            {
                return false;
            }

            // Captured from the old offsets before Rebuild overwrites them, so a view halfway into
            // page 3 stays halfway into page 3 even if pages above change height.
            ScrollAnchor anchor = _extent.Count == 0 ? ScrollAnchor.Start : _extent.AnchorAt(_scrollY);
            _extent.Rebuild(sizes, normalizedWidth);
            _scrollY = Math.Clamp(_extent.OffsetOfAnchor(anchor), 0f, _extent.TotalHeight);
            _revision = sizeRevision;
            _relayoutCount++;
            return true;
        }

        public void ScrollTo(float offset) =>
            _scrollY = Math.Clamp(float.IsFinite(offset) ? offset : 0f, 0f, _extent.TotalHeight);

        public void ScrollBy(float delta) => ScrollTo(_scrollY + delta);

        public int Layout(in ViewLayoutContext context, Span<PageLayout> destination, out VisibleRange range)
        {
            range = VisibleRange.None;
            if (destination.IsEmpty || _extent.Count == 0)
                return 0;

            // A zero or negative zoom is treated as 1.
            float zoom = context.Transform.Zoom > 0f ? context.Transform.Zoom : 1f;
            // With swapped axes the strip runs along the viewport's width.
            float viewHeight = context.Orientation.SwapsAxes
                ? context.ViewportWidth : context.ViewportHeight;
            // The offset stops one screen short of the strip's end, so paging past it keeps the end
            // at the bottom of the view instead of scrolling it away.
            _scrollY = Math.Min(_scrollY, MathF.Max(0f, _extent.TotalHeight - viewHeight / zoom));
            float contentTop = _scrollY;
            // For example, an 800-pixel view at zoom 2 shows 400 strip units.
            float contentBottom = contentTop + viewHeight / zoom;
            ViewportTransform transform = ScrollTransform(context, zoom, contentTop, contentBottom);

            // PageAt uses half-open intervals, so a top edge exactly on a boundary belongs to the
            // lower page.
            int first = _extent.PageAt(contentTop, out float firstWithin);
            int written = 0;
            int last = first;
            for (int index = first; index < _extent.Count && written < destination.Length; index++)
            {
                float offset = _extent.OffsetOf(index);
                // Offsets only grow, so the first page starting at or below the bottom ends the
                // scan.
                if (offset >= contentBottom)
                    break;

                // Extent indices are local; FirstIndex turns them into the context's page indices.
                PageSizeInfo size = context.SizeOf(index + context.FirstIndex);
                context.Orientation.MapRect(
                    0f, offset, _extent.StripWidth, _extent.HeightOf(index),
                    _extent.StripWidth, _extent.TotalHeight,
                    out float x, out float y, out float width, out float height);
                RectF destinationRect = transform.ToViewRect(x, y, width, height);
                destination[written++] = new PageLayout(
                    index + context.FirstIndex, destinationRect,
                    context.ToViewSource(size.ContentBounds.Width > 0 && size.ContentBounds.Height > 0
                        ? size.ContentBounds : NormalizedRect.Full),
                    size.Traits);
                last = index;
            }

            // The centre page is the one under the window's midpoint, not the first visible page.
            int center = _extent.PageAt(contentTop + (contentBottom - contentTop) * 0.5f, out _);
            range = new VisibleRange(center + context.FirstIndex, first + context.FirstIndex,
                last + context.FirstIndex, firstWithin);
            return written;
        }

        public void MeasureContent(in ViewLayoutContext context, out float width, out float height)
        {
            // An empty strip reports the viewport width and a one-unit height.
            width = _extent.Count == 0 ? MathF.Max(1f, context.ViewportWidth) : _extent.StripWidth;
            height = _extent.Count == 0 ? 1f : _extent.TotalHeight;
        }

        ViewportTransform ScrollTransform(in ViewLayoutContext context, float zoom,
            float contentTop, float contentBottom)
        {
            context.Orientation.MapRect(
                0f, contentTop, _extent.StripWidth, contentBottom - contentTop,
                _extent.StripWidth, _extent.TotalHeight,
                out float mappedX, out float mappedY, out _, out _);
            // Only the axis the strip scrolls along is replaced; the caller's pan on the other
            // axis is kept.
            if (!context.Orientation.SwapsAxes)
                return new ViewportTransform(zoom, context.Transform.PanX, -mappedY * zoom);
            return new ViewportTransform(zoom, -mappedX * zoom, context.Transform.PanY);
        }
    }
}
