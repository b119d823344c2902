/*
 * Scans archive entries once, keeping the indices of image entries as page candidates and
 * collecting the keys of every other non-directory entry as side files. Thumbnail images are
 * dropped only when a real page exists, and RemoveThumbnails and Materialize then turn the kept
 * indices into the page list.
 */
using XView.Core.Archives;

namespace XView.Core.Sources;

/// <summary>
/// 인벤토리에서 보여 줄 페이지를 고른다. 이미지가 아닌 엔트리는 사이드 파일로 모은다.
/// </summary>
internal static partial class ArchivePageListBuilder
{
    public static ArchivePageList Build(ReadOnlySpan<ArchiveEntryFacts> entries)
    {
        var images = new List<int>();
        var sideFiles = new List<string>();
        var hasNonThumbnail = false;

        for (var i = 0; i < entries.Length; i++)
        {
            var entry = entries[i];

            // Directories and entries with an empty key become neither pages nor side files.
            if (entry.IsDirectory || entry.Key.Length == 0)
            {
                continue;
            }

            if (ImageEntryClassifier.IsExcludedPath(entry.Key.AsSpan()) || !ImageEntryClassifier.IsImageName(entry.Key.AsSpan()))
            {
                sideFiles.Add(entry.Key);
                continue;
            }

            images.Add(i);
            // Once one image is not a thumbnail, thumbnails are removed later; an archive holding
            // only thumbnail images keeps them all as pages.
            hasNonThumbnail |= !ImageEntryClassifier.IsThumbnailPath(entry.Key.AsSpan());
        }

        if (hasNonThumbnail)
        {
            RemoveThumbnails(entries, images);
        }

        return Materialize(entries, images, sideFiles);
    }
}
