namespace XView.Core.Library;

/// <summary>
/// Holds a small session-wide memory of folder arrangements, keyed by folder
/// path.
/// </summary>
/// <remarks>
/// This is in memory only and is gone when the process ends. At most
/// <see cref="Capacity"/> folders are remembered; the least recently remembered
/// folder is dropped first.
/// </remarks>
public sealed class FolderArrangementMemory
{
    /// <summary>The most folders remembered at once.</summary>
    public const int Capacity = 8;

    /// <summary>
    /// Lookups ignore case, so "C:\Comics" and "c:\comics" share one entry.
    /// </summary>
    private readonly Dictionary<string, BookListArrangement> _byFolder =
        new(Capacity, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This holds the recency order, oldest first; it must keep the same paths as the dictionary,
    /// or eviction drops the wrong folder.
    /// </summary>
    private readonly List<string> _recent = new(Capacity);

    /// <summary>
    /// Returns the remembered arrangement for a folder.
    /// </summary>
    /// <param name="directoryPath">The folder path.</param>
    /// <param name="fallbackSort">The sort to use when the folder has none remembered.</param>
    /// <param name="fallbackDescending">Whether the fallback sort is descending.</param>
    /// <returns>The remembered arrangement, otherwise the given fallback.</returns>
    /// <exception cref="ArgumentException"><paramref name="directoryPath"/> is null or empty.</exception>
    public BookListArrangement Get(string directoryPath, BookListSortKey fallbackSort,
        bool fallbackDescending)
    {
        ArgumentException.ThrowIfNullOrEmpty(directoryPath);

        return _byFolder.TryGetValue(directoryPath, out var remembered)
            ? remembered
            : Fallback(fallbackSort, fallbackDescending);
    }

    /// <summary>
    /// Remembers the arrangement for a folder, replacing any earlier one.
    /// </summary>
    /// <param name="directoryPath">The folder path.</param>
    /// <param name="arrangement">The arrangement to remember.</param>
    /// <exception cref="ArgumentException"><paramref name="directoryPath"/> is null or empty.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="arrangement"/> is null.</exception>
    public void Remember(string directoryPath, BookListArrangement arrangement)
    {
        ArgumentException.ThrowIfNullOrEmpty(directoryPath);
        ArgumentNullException.ThrowIfNull(arrangement);

        // The write comes before Touch, so re-remembering a folder replaces its value and moves it
        // to the newest slot without growing the count.
        _byFolder[directoryPath] = arrangement;
        Touch(directoryPath);

        // At most one entry can be over capacity here; the ninth new folder evicts _recent[0], the
        // oldest.
        while (_recent.Count > Capacity)
        {
            _byFolder.Remove(_recent[0]);
            _recent.RemoveAt(0);
        }
    }

    /// <summary>
    /// Manual keeps the default arrangement as it is; any other key is applied through WithSort
    /// with the given direction.
    /// </summary>
    private static BookListArrangement Fallback(BookListSortKey sort, bool descending) =>
        sort == BookListSortKey.Manual
            ? BookListArrangement.Default
            : BookListArrangement.Default.WithSort(sort, descending);

    private void Touch(string directoryPath)
    {
        // This uses the same case rule as the dictionary, so a case-variant path finds its old
        // slot instead of adding a second one.
        var at = _recent.FindIndex(path =>
            string.Equals(path, directoryPath, StringComparison.OrdinalIgnoreCase));
        if (at >= 0)
        {
            _recent.RemoveAt(at);
        }

        _recent.Add(directoryPath);
    }
}
