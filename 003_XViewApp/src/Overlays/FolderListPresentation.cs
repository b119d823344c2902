namespace XView.App.Overlays;

/// <summary>
/// What the column has room to say, decided from the counts: nothing, the empty notice,
/// or the list.
///
/// With an active filter, no match shows the notice and any match shows the list.
/// Without one, an empty list shows the notice when the folder holds at least two files
/// or some files are hidden by type; a single visible book reads as nothing.
/// </summary>
internal static class FolderListPresentation
{
    internal static FolderListShowing Resolve(int visibleCount, int totalCount, bool filterActive, int omittedCount = 0)
    {
        if (filterActive)
        {
            return visibleCount == 0 ? FolderListShowing.EmptyWithReason : FolderListShowing.Books;
        }
        // A folder of one file with nothing omitted reads as nothing rather than a notice.
        if (visibleCount == 0 && (totalCount >= 2 || omittedCount > 0))
        {
            return FolderListShowing.EmptyWithReason;
        }
        // Exactly one visible book shows nothing, since a one-row list adds nothing to the open
        // book.
        return visibleCount > 1 ? FolderListShowing.Books : FolderListShowing.Nothing;
    }
}
