namespace XView.App.Overlays;

/// <summary>Decides when the idle folder list fades away.
/// A pinned list never leaves, and none of the three interaction states — pointer over,
/// scrollbar grabbed, context menu open — may be folded away.</summary>
public static class FolderListHide
{
    /// <summary>True only when the list is not pinned and none of the interaction states holds.</summary>
    public static bool CanHide(bool isPinned, bool isPointerOver, bool isGrabbed, bool isMenuOpen) =>
        !isPinned && !isPointerOver && !isGrabbed && !isMenuOpen;

    /// <summary>True while the scrollbar is grabbed.
    ///
    /// Pointer capture is the primary signal; <paramref name="sawGrabStart"/> covers the
    /// moments when capture is not reported, so a drag still in progress — the button
    /// held — counts as well.</summary>
    public static bool IsGrabbed(bool hasPointerCapture, bool sawGrabStart, bool isPrimaryButtonDown) =>
        hasPointerCapture || (sawGrabStart && isPrimaryButtonDown);

    /// <summary>True when a point lies inside the panel's bounds.</summary>
    public static bool IsPointerInside(double x, double y, double width, double height) =>
        x >= 0 && y >= 0 && x < width && y < height;
}
