namespace XView.Core.Library;

/// <summary>
/// Owns the neighbor handoff when a deletion removes the currently opened book.
/// </summary>
public static class RemovedBookAdvance
{
    /// <summary>
    /// Chooses the book the caller should request after a successful deletion.
    /// </summary>
    /// <param name="neighborhood">The pre-deletion sibling book list; null chooses no book.</param>
    /// <param name="usePreviousAtEnd">Whether the final-entry case chooses the previous sibling.</param>
    /// <returns>The sibling name, or null when no sibling is chosen.</returns>
    public static string? Select(BookNeighborhood? neighborhood, bool usePreviousAtEnd)
    {
        if (neighborhood is null)
        {
            return null;
        }

        // The next sibling is preferred; the previous one is taken only when the removed book was
        // last and the flag allows it.
        if (neighborhood.TryGetNext(out var next))
        {
            return next;
        }

        return usePreviousAtEnd && neighborhood.TryGetPrevious(out var previous)
            ? previous
            : null;
    }
}
