using XView.Core.Sources;

namespace XView.Core.Library;

/// <summary>
/// Re-anchors the book list to the page actually on screen, so paging the single
/// page viewer keeps the list selection and its prev/next stepping in step.
/// </summary>
/// <remarks>
/// A page whose parent folder is the list's folder is located in the list and
/// the selection follows it; a page the list does not cover leaves the list
/// untouched.
/// </remarks>
public static class FolderPageListSelection
{
    /// <summary>
    /// Selects, in the given list, the entry the page at
    /// <paramref name="pageIndex"/> names.
    /// </summary>
    /// <param name="list">The book list the viewer was opened from.</param>
    /// <param name="paths">The page path list the viewer opened over.</param>
    /// <param name="pageIndex">The zero-based page now shown.</param>
    /// <returns>The list with that entry selected, or unchanged when the page is not in it.</returns>
    public static BookNeighborhood Follow(BookNeighborhood list, FolderPagePaths paths, int pageIndex)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(paths);

        // A page index with no path, or a path outside the list's folder, leaves the selection
        // where it was.
        var path = paths.AtOrNull(pageIndex);
        return path is not null && list.Covers(path) ? list.WithCurrent(path) : list;
    }
}
