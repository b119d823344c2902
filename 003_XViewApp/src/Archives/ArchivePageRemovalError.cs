namespace XView.App.Archives;

/// <summary>
/// Why a page could not be removed from a book on disk.
/// </summary>
public enum ArchivePageRemovalError
{
    /// <summary>
    /// Zero is success; the IsSuccess check depends on it.
    /// </summary>
    None = 0,

    /// <summary>Not a ZIP-family book — folders, RAR and everything else are out of scope.</summary>
    NotAnArchive,

    /// <summary>The book itself is gone or unreadable.</summary>
    SourceMissing,

    /// <summary>The page has no archive entry to remove — folder pages, virtual pages, PDFs.</summary>
    EntryMissing,

    /// <summary>The page is the book's only image — removing it would leave an unopenable book.</summary>
    LastPage,

    /// <summary>
    /// AccessDenied comes from an UnauthorizedAccessException. Other IO and corrupt-ZIP failures
    /// become IoFailure.
    /// </summary>
    AccessDenied,
    IoFailure
}
