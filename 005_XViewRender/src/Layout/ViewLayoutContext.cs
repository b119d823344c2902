using XView.Abstractions;
using XView.Render.Backend;
using XView.Render.Viewport;

namespace XView.Render.Layout;

/// <summary>
/// What a view mode needs to place pages: the page geometry it is presented
/// with, the viewport it has to fill, the transform and orientation already
/// chosen to fill it, the reading direction, and the anchor it must centre on.
/// </summary>
public readonly ref struct ViewLayoutContext
{
    public ViewLayoutContext(
        ReadOnlySpan<PageSizeInfo> sizes,
        int firstIndex,
        float viewportWidth,
        float viewportHeight,
        ViewportTransform transform,
        UserOrientation orientation,
        ReadingDirection direction,
        ScrollAnchor anchor)
    {
        Sizes = sizes;
        FirstIndex = firstIndex;
        ViewportWidth = viewportWidth;
        ViewportHeight = viewportHeight;
        Transform = transform;
        Orientation = orientation;
        Direction = direction;
        Anchor = anchor;
    }

    /// <summary>
    /// Contiguous sizes, starting at <see cref="FirstIndex"/>, for as many
    /// pages as the view mode may place.
    /// </summary>
    public ReadOnlySpan<PageSizeInfo> Sizes { get; }

    /// <summary>The document index of <c>Sizes[0]</c>.</summary>
    public int FirstIndex { get; }

    public float ViewportWidth { get; }
    public float ViewportHeight { get; }
    public ViewportTransform Transform { get; }
    public UserOrientation Orientation { get; }
    public ReadingDirection Direction { get; }
    public ScrollAnchor Anchor { get; }

    /// <summary>The document index of the last size supplied.</summary>
    public int LastIndex => FirstIndex + Sizes.Length - 1;

    /// <summary>True when <paramref name="index"/> is present in this context.</summary>
    public bool Contains(int index) => index >= FirstIndex && index <= LastIndex;

    /// <summary>The size of a page, or an empty size when it is not in the context.</summary>
    public PageSizeInfo SizeOf(int index) =>
        Contains(index) ? Sizes[index - FirstIndex] : default;

    /// <summary>
    /// Turns a rectangle, given in content units within a content box of
    /// <paramref name="contentWidth"/> × <paramref name="contentHeight"/>,
    /// into view space, applying the user orientation and the viewport
    /// transform. One shared place, so every mode places pages the same way.
    /// </summary>
    public RectF ToViewRect(
        float x,
        float y,
        float width,
        float height,
        float contentWidth,
        float contentHeight)
    {
        // Orientation is applied inside the content box before the viewport transform, so the pair
        // of a spread rotates and mirrors as one unit.
        Orientation.MapRect(x, y, width, height, contentWidth, contentHeight,
            out var vx, out var vy, out var vw, out var vh);
        return Transform.ToViewRect(vx, vy, vw, vh);
    }

    /// <summary>
    /// The sub-region kept, mapped through the user orientation into view
    /// space so the source crop tracks the displayed page.
    /// </summary>
    public NormalizedRect ToViewSource(in NormalizedRect source)
    {
        // The identity orientation returns the source unchanged, which skips the mapping for the
        // common case.
        if (Orientation.IsIdentity)
            return source;

        // The source is mapped in a unit box, so the crop turns with the page exactly as its
        // destination does.
        Orientation.MapRect(source.Left, source.Top, source.Width, source.Height, 1f, 1f,
            out var vx, out var vy, out var vw, out var vh);
        return new NormalizedRect(vx, vy, vx + vw, vy + vh);
    }
}
