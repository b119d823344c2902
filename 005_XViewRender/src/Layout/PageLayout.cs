using XView.Abstractions;
using XView.Render.Backend;

namespace XView.Render.Layout;

/// <summary>
/// One page's placement in view space and its slice of the caller's content.
/// Produced by view modes; consumed by the renderer and the viewport. Every
/// field is already in view space — after reflow, normalization and
/// rotation/mirroring have been applied — so nothing downstream needs to
/// transform rectangles itself.
/// </summary>
public readonly record struct PageLayout(
    int Index,
    RectF Destination,
    NormalizedRect Source,
    PageTraits Traits)
{
    /// <summary>True for a page that contributes nothing visible.</summary>
    public bool IsVisible => !Destination.IsEmpty;

    /// <summary>True when the page must be drawn tiled at this destination.</summary>
    public bool NeedsTiling => (Traits & PageTraits.NeedsTiling) != 0;
}
