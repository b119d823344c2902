namespace XView.Core.Library;

/// <summary>
/// The folder-list ⚙️ rollover switches as a pure value, kept apart from the
/// persistent settings record so the switch test needs no settings object.
/// </summary>
public sealed class BookRolloverPolicy
{
    /// <summary>Builds a policy from the two switches.</summary>
    /// <param name="rollsForward">Whether paging past the last page opens the next book.</param>
    /// <param name="rollsBackward">Whether paging before the first page opens the previous book.</param>
    public BookRolloverPolicy(bool rollsForward, bool rollsBackward)
    {
        RollsForward = rollsForward;
        RollsBackward = rollsBackward;
    }

    /// <summary>The shipped default, both ways on.</summary>
    public static BookRolloverPolicy Enabled { get; } = new(true, true);

    /// <summary>Both switches off.</summary>
    public static BookRolloverPolicy Disabled { get; } = new(false, false);

    /// <summary>Whether paging past the last page opens the next book.</summary>
    public bool RollsForward { get; }

    /// <summary>Whether paging before the first page opens the previous book.</summary>
    public bool RollsBackward { get; }

    /// <summary>
    /// Decides what a single step from <paramref name="pageIndex"/> does, holding at
    /// a neighborless edge rather than erroring or wrapping into the book being
    /// left.
    /// </summary>
    /// <param name="pageIndex">The current zero-based page, within <c>[0, pageCount)</c>.</param>
    /// <param name="pageCount">The page count, at least one.</param>
    /// <param name="step">The signed delta, the sign the direction; zero stays within the book.</param>
    /// <param name="neighborhood">The scanned sibling books; null only when the list cannot be built.</param>
    /// <returns>The outcome: an in-book move, a book change, or a hold.</returns>
    public BookRolloverAction Decide(int pageIndex, int pageCount, int step, BookNeighborhood? neighborhood)
    {
        // The guards run before any stepping, so a zero page count or an index outside [0,
        // pageCount) throws rather than being read as an edge.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pageCount);
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(pageIndex, pageCount);

        // In long, so an int.MaxValue step cannot wrap negative and read as previous.
        var target = (long)pageIndex + step;
        // Any target still inside the book is a plain move, whatever the switches say; a zero step
        // always lands here.
        if (target >= 0 && target < pageCount)
        {
            return BookRolloverAction.MoveWithinBook;
        }

        // Every overshoot past the end counts as one roll forward: a step of +5 from the last page
        // opens the next book, not a page inside it.
        if (target >= pageCount)
        {
            // The property pattern is false for a null neighborhood, so a list that could not be
            // built holds at the edge.
            return RollsForward && neighborhood is { HasNext: true }
                ? BookRolloverAction.OpenNextBook
                : BookRolloverAction.Blocked;
        }

        // Only a negative target reaches this point, for example page 0 with step -1 giving -1.
        return RollsBackward && neighborhood is { HasPrevious: true }
            ? BookRolloverAction.OpenPreviousBook
            : BookRolloverAction.Blocked;
    }
}
