using XView.Abstractions;
using XView.Core.Archives;

namespace XView.Core.Sources;

internal static partial class ArchivePageListBuilder
{
    /// <summary>썸네일 경로의 후보를 제자리에서 걸러 낸다. 남는 후보의 상대 순서는 그대로다.</summary>
    private static void RemoveThumbnails(ReadOnlySpan<ArchiveEntryFacts> entries, List<int> images)
    {
        var kept = 0;
        for (var i = 0; i < images.Count; i++)
        {
            if (!ImageEntryClassifier.IsThumbnailPath(entries[images[i]].Key.AsSpan()))
            {
                images[kept++] = images[i];
            }
        }

        images.RemoveRange(kept, images.Count - kept);
    }

    /// <summary>후보를 자연 순서로 정렬해 페이지와 엔트리 키를 같은 인덱스로 만든다.</summary>
    private static ArchivePageList Materialize(
        ReadOnlySpan<ArchiveEntryFacts> entries, List<int> images, List<string> sideFiles)
    {
        var n = images.Count;
        var keys = new string[n];
        var indices = new int[n];
        for (var i = 0; i < n; i++)
        {
            indices[i] = images[i];
            keys[i] = entries[images[i]].Key;
        }

        // Keys and entry indices are sorted together, so indices[i] stays the entry behind keys[i].
        Array.Sort(keys, indices, NaturalPathComparer.Instance);

        var pages = new PageEntry[n];
        var total = 0L;
        // An empty list is never fully encrypted; the builder's caller reports it as Empty instead.
        var allEncrypted = n > 0;
        for (var i = 0; i < n; i++)
        {
            var entry = entries[indices[i]];
            total += entry.Size;
            allEncrypted &= entry.IsEncrypted;
            pages[i] = new PageEntry(
                i,
                entry.Key,
                entry.Size,
                ImageEntryClassifier.HintFor(entry.Key.AsSpan()),
                null,
                entry.Modified);
        }

        return new ArchivePageList
        {
            Pages = pages,
            EntryKeys = keys,
            SideFileKeys = sideFiles.ToArray(),
            TotalUncompressedBytes = total,
            IsFullyEncrypted = allEncrypted,
        };
    }
}
