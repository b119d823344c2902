/*
 * Turns a ZIP entry index into the ordered page list of a book. Build keeps entries that are not
 * directories, not nameless, not on an excluded path, and whose name bytes look like an image. If
 * any kept entry lies outside a thumbnail path, all thumbnail entries are dropped; otherwise the
 * thumbnails themselves become the pages. Materialize sorts by natural path order, builds
 * PageEntry records numbered by sorted position, sums uncompressed sizes and records whether every
 * page is encrypted.
 */
using XView.Abstractions;
using XView.Core.Zip;

namespace XView.Core.Sources;

internal static class ZipPageListBuilder
{
    public static ZipPageList Build(ZipEntryIndex index)
    {
        IReadOnlyList<ZipEntry> entries = index.Entries;
        // Holds positions into entries rather than the entries, so each page can be mapped back to
        // its entry index.
        List<int> candidates = new List<int>();
        bool hasContentImage = false;
        for (int i = 0; i < entries.Count; i++)
        {
            ZipEntry entry = entries[i];
            if (entry.IsDirectory || entry.Name.Length == 0)
            {
                continue;
            }

            if (ImageEntryClassifier.IsExcludedPath(entry.Name.AsSpan()))
            {
                continue;
            }

            if (!ImageEntryClassifier.IsImageNameBytes(entry.NameBytes.Span))
            {
                continue;
            }

            candidates.Add(i);
            if (!ImageEntryClassifier.IsThumbnailPath(entry.Name.AsSpan()))
            {
                hasContentImage = true;
            }
        }

        if (hasContentImage)
        {
            RemoveThumbnails(entries, candidates);
        }

        return Materialize(entries, candidates);
    }

    /// <summary>
    /// Compacts in place and keeps order: kept trails i, survivors move down, and the leftover tail
    /// is cut off at the end.
    /// </summary>
    private static void RemoveThumbnails(IReadOnlyList<ZipEntry> entries, List<int> candidates)
    {
        int kept = 0;
        for (int i = 0; i < candidates.Count; i++)
        {
            if (!ImageEntryClassifier.IsThumbnailPath(entries[candidates[i]].Name.AsSpan()))
            {
                candidates[kept++] = candidates[i];
            }
        }

        candidates.RemoveRange(kept, candidates.Count - kept);
    }

    private static ZipPageList Materialize(IReadOnlyList<ZipEntry> entries, List<int> candidates)
    {
        int n = candidates.Count;
        string[] names = new string[n];
        int[] indices = new int[n];
        for (int i = 0; i < n; i++)
        {
            indices[i] = candidates[i];
            names[i] = entries[candidates[i]].Name;
        }

        // Sorts names and indices as a pair, so indices[i] stays the entry of names[i].
        Array.Sort(names, indices, NaturalPathComparer.Instance);

        PageEntry[] pages = new PageEntry[n];
        long total = 0L;
        // Starts true only when there is at least one page, so an empty list is not reported as
        // fully encrypted.
        bool allEncrypted = n > 0;
        for (int i = 0; i < n; i++)
        {
            ZipEntry entry = entries[indices[i]];
            // The total is a long, so many large entries can add up past the int range.
            total += entry.UncompressedSize;
            allEncrypted &= entry.IsEncrypted;
            pages[i] = new PageEntry(
                i,
                entry.Name,
                entry.UncompressedSize,
                ImageEntryClassifier.HintForBytes(entry.NameBytes.Span),
                null,
                entry.Modified);
        }

        return new ZipPageList
        {
            Pages = pages,
            EntryIndices = indices,
            TotalUncompressedBytes = total,
            IsFullyEncrypted = allEncrypted,
        };
    }
}
