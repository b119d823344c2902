namespace XView.App.Overlays;

/// <summary>
/// Resolves which edge the folder list is docked to, by where its centre sits within the
/// viewport.
/// Pure arithmetic — the caller reads the geometry and applies the result.
/// </summary>
public static class FolderListDock
{
    /// <summary>True when the panel belongs at the right edge of the window.</summary>
    /// <param name="left">The panel's offset from the window edge, in window coordinates.</param>
    /// <param name="width">The panel's rendered width.</param>
    /// <param name="viewportWidth">The content row's width.</param>
    /// <param name="fallbackRight">The answer while any extent is unknown or not positive.</param>
    public static bool Resolve(double left, double width, double viewportWidth, bool fallbackRight)
    {
        // NaN or infinite geometry, or zero extents before first layout, would make the comparison
        // meaningless, so the caller's fallback decides.
        if (!double.IsFinite(left) || !double.IsFinite(width) || !double.IsFinite(viewportWidth)
            || width <= 0 || viewportWidth <= 0)
        {
            return fallbackRight;
        }
        // Compares centres: a 200-wide panel at left 350 in an 800 viewport has centre 450 ≥ 400,
        // so it docks right. A centre exactly on the midline also docks right.
        return left + width / 2 >= viewportWidth / 2;
    }
}
