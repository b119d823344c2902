namespace XView.App.Overlays;

/// <summary>
/// What the folder-book list region is currently displaying. The region is held
/// OPEN while an answer is still outstanding, and that means its content is no
/// longer implied by "open == books" — the hold would otherwise render the
/// listing over the reader during the first-use wait, or a blank panel when a
/// cloud folder answers empty.
/// </summary>
public enum FolderListShowing
{
    /// <summary>Not open: the region is collapsed and hit-test-invisible.</summary>
    Nothing,

    /// <summary>
    /// The first-use enumeration is outstanding and the window is only a short
    /// grace — plain and empty, so a fast answer never flashes, while a cloud
    /// folder does not read as broken.
    /// </summary>
    EmptyWithReason,

    /// <summary>
    /// The books themselves. Reached on an answer, or promptly when the folder
    /// already had a cached listing to show while the re-check runs.
    /// </summary>
    Books
}
