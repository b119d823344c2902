namespace XView.Core.Pipeline;

/// <summary>
/// The scheduler's own advisory policy: which neighboring artifacts may win
/// warm-up work, at what cost. Pure over immutable inputs; idle detection is the
/// scheduler's.
/// </summary>
public sealed class NeighborWarmupPolicy
{
    public const int DefaultMaxDistance = 2;
    public const int DefaultPagesPerBook = 3;

    /// <summary>
    /// Pages of headroom the current book keeps against neighbors spending the
    /// same free budget.
    /// </summary>
    public const int ReserveForCurrentBook = 8;

    /// <summary>
    /// Caps how many neighbors one call asks for, whatever the destination length.
    /// </summary>
    private const int MaxNeighborSlots = 16;

    private readonly int _maxDistance;
    private readonly int _pagesPerBook;

    public NeighborWarmupPolicy() : this(
        DefaultMaxDistance, DefaultPagesPerBook)
    {
    }

    public NeighborWarmupPolicy(int maxDistance, int pagesPerBook)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxDistance);
        ArgumentOutOfRangeException.ThrowIfNegative(pagesPerBook);
        _maxDistance = maxDistance;
        _pagesPerBook = pagesPerBook;
    }

    /// <summary>
    /// Fills <paramref name="destination"/> with one request per neighbor, in the
    /// order the source returns them, and returns the count. Pages are awarded only
    /// while parked and only as far as the free budget affords, after the current
    /// book's reserve; later neighbors get what earlier ones left.
    /// </summary>
    public int Plan(
        INeighborBookSource neighbors,
        long freeBudgetBytes,
        bool isParked,
        Span<NeighborWarmupRequest> destination)
    {
        ArgumentNullException.ThrowIfNull(neighbors);
        if (destination.IsEmpty)
            return 0;
        var books = new NeighborBook[Math.Min(MaxNeighborSlots, destination.Length)];
        var written = neighbors.GetNeighbors(_maxDistance, books);
        if (written <= 0)
            return 0;

        // Pages are awarded only while parked; otherwise every request gets zero pages.
        var affordable = isParked ? Affordable(freeBudgetBytes) : 0;
        const long maxOutputBytes = 16L * 1024 * 1024;
        for (var i = 0; i < written; i++)
        {
            // Budget is spent in source order: with 4 affordable, distance-1 neighbors at 3 pages
            // get 3, then 1.
            var pages = Math.Min(PagesFor(books[i].Offset), affordable);
            affordable -= pages;
            destination[i] = new NeighborWarmupRequest(books[i], pages, maxOutputBytes);
        }
        return written;
    }

    // Books beyond distance 1 warm a single page.
    private int PagesFor(int offset) => Math.Abs(offset) > 1 ? 1 : _pagesPerBook;

    // The reserve headroom keeps the current book intact.
    private static int Affordable(long freeBudgetBytes)
    {
        // The average page size turns the free budget into a whole number of pages.
        var sharePages = PixelBudget.PagesFor(freeBudgetBytes, PixelBudget.AveragePageBytes);
        // A share of at most 8 pages leaves nothing for neighbors.
        return Math.Max(0, sharePages - ReserveForCurrentBook);
    }
}
