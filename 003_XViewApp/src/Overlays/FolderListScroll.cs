using System;

namespace XView.App.Overlays;

/// <summary>
/// Scroll-window arithmetic for the folder overlay's item list.
/// </summary>
public static class FolderListScroll
{
    /// <summary>First index of a window of <paramref name="visibleCount"/> rows centred on
    /// the current index, kept inside the list.</summary>
    public static int FirstVisibleIndex(int total, int currentIndex, int visibleCount)
    {
        // When every row fits, the window starts at the top.
        if (total <= 0 || visibleCount <= 0 || visibleCount >= total)
        {
            return 0;
        }
        // Example: total 20, current 10, visible 5 gives 10 − 2 = 8, showing rows 8–12. An
        // out-of-range current index is pulled in first.
        int centred = Math.Clamp(currentIndex, 0, total - 1) - visibleCount / 2;
        // Keeps the window's last row inside the list: near the end the start stops at total −
        // visibleCount.
        return Math.Clamp(centred, 0, total - visibleCount);
    }

    /// <summary>
    /// Whole rows that fit the viewport; 0 when either extent is unknown or not positive.
    /// </summary>
    public static int VisibleCount(double viewportHeight, double rowHeight)
    {
        if (!double.IsFinite(viewportHeight) || !double.IsFinite(rowHeight) || viewportHeight <= 0 || rowHeight <= 0)
        {
            return 0;
        }
        double rows = Math.Floor(viewportHeight / rowHeight);
        // A very tall viewport or tiny row could exceed int's range; casting then would overflow,
        // so it saturates.
        return rows >= int.MaxValue ? int.MaxValue : (int)rows;
    }
}
