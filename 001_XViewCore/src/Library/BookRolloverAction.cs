namespace XView.Core.Library;

/// <summary>
/// What continuing through a book's edge means, decided by the same folder listing that already
/// offers the edge.
/// </summary>
public enum BookRolloverAction
{
    /// <summary>The current page is not the book's edge. Arrows page.</summary>
    MoveWithinBook,

    /// <summary>At the last page, with a later book in the folder. Arrows open it.</summary>
    OpenNextBook,

    /// <summary>At page one, with an earlier book in the folder.</summary>
    OpenPreviousBook,

    /// <summary>
    /// At the edge and nothing lies that way. No clamp emptying, no wrap: the commands disable
    /// and say so.
    /// </summary>
    Blocked,
}
