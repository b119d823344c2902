namespace XView.App.Settings;

/// <summary>읽은 책 기록을 고친다: 책마다 마지막 쪽, 최근 순서.</summary>
public static class ReadingHistoryUpdater
{
    /// <summary>The remembered page of <paramref name="path"/>, or -1 when the book is not in the history.</summary>
    public static int PageOf(ReadingHistory history, string path)
    {
        ArgumentNullException.ThrowIfNull(history);
        foreach (RecentBook book in history.RecentBooks ?? [])
        {
            // Paths compare without case, as in the normalizer's duplicate check.
            if (string.Equals(book.Path, path, StringComparison.OrdinalIgnoreCase))
            {
                return book.PageIndex;
            }
        }

        return -1;
    }

    /// <summary>
    /// Puts the book first with its page and time and makes it the last book; an earlier entry for
    /// the same path is replaced (its unknown keys kept), and the list is cut to
    /// <paramref name="limit"/> entries.
    /// </summary>
    public static ReadingHistory Remember(ReadingHistory history, string path, int page, DateTimeOffset openedUtc, int limit)
    {
        ArgumentNullException.ThrowIfNull(history);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        IReadOnlyList<RecentBook> books = history.RecentBooks ?? [];
        RecentBook? earlier = books.FirstOrDefault(book =>
            string.Equals(book.Path, path, StringComparison.OrdinalIgnoreCase));
        RecentBook remembered = (earlier ?? new RecentBook()) with
        {
            Path = path,
            PageIndex = page,
            LastOpenedUtc = openedUtc,
        };

        var recent = new List<RecentBook> { remembered };
        recent.AddRange(books.Where(book => !string.Equals(book.Path, path, StringComparison.OrdinalIgnoreCase)));
        return history with { LastBookPath = path, RecentBooks = recent.Take(limit).ToArray() };
    }
}
