/*
 * Lists the files under a folder and keeps the image files as pages in natural path order. Run
 * enumerates the files and records every visible file in a relative-path lookup. It also collects
 * image candidates, skipping dot-prefixed and `__MACOSX` paths. If any candidate lies outside a
 * thumbnail folder, RemoveThumbnails drops the ones inside such folders. Materialize then sorts
 * the candidates and builds the page entries, full paths, byte total and starting page from that
 * one sorted order.
 */
using XView.Abstractions;

namespace XView.Core.Sources;

/// <summary>
/// 폴더 열거와 자연 정렬.
/// </summary>
internal sealed class FolderScan
{
    private FolderScan()
    {
    }

    /// <summary>
    /// 폴더를 연다. 묶음보기는 하위 폴더까지 훑고, 단일 파일 열기는 최상위만 훑되 지정한 파일을 페이지 순서에서 찾는다.
    /// </summary>
    /// <param name="root">폴더 경로.</param>
    /// <param name="initialFile">찾을 파일의 전체 경로. 지정하면 하위 폴더를 훑지 않는다. 훑은 파일 중에 찾지 못하면 첫 페이지</param>
    /// <param name="ct">취소 신호.</param>
    public static FolderScan Run(string root, string? initialFile, CancellationToken ct)
    {
        // Recursion is on only when no initial file is given. Hidden, system and reparse-point
        // entries are skipped, and inaccessible folders are passed over instead of throwing.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = initialFile is null,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint
        };

        var directory = new DirectoryInfo(root);
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var candidates = new List<FileInfo>();
        var candidateNames = new List<string>();
        var hasFullImages = false;

        foreach (var file in directory.EnumerateFiles("*", options))
        {
            ct.ThrowIfCancellationRequested();

            // Backslashes become '/' because the classifier and the natural comparer split only on
            // '/': "ch1\001.png" becomes "ch1/001.png".
            var relative = Path.GetRelativePath(root, file.FullName).Replace('\\', '/');
            // Non-image files are recorded here too. On a case-insensitive duplicate, the first
            // path seen is kept.
            files.TryAdd(relative, file.FullName);

            if (ImageEntryClassifier.IsExcludedPath(relative.AsSpan()) || !ImageEntryClassifier.IsImageName(relative.AsSpan()))
            {
                continue;
            }

            candidates.Add(file);
            candidateNames.Add(relative);
            // This becomes true once any image lies outside a thumbnail folder.
            hasFullImages |= !ImageEntryClassifier.IsThumbnailPath(relative.AsSpan());
        }

        // If every candidate is inside a thumbnail folder, none is removed, so the folder still
        // yields pages.
        if (hasFullImages)
        {
            RemoveThumbnails(candidates, candidateNames);
        }

        return Materialize(candidates, candidateNames, files, initialFile);
    }

    /// <summary>
    /// thumb/thumbs/thumbnail/thumbnails 폴더 속을 지운다. 원본이 하나라도 있을 때만 부른다.
    /// </summary>
    private static void RemoveThumbnails(List<FileInfo> candidates, List<string> relativeNames)
    {
        // The lists are compacted in place and both shift in step, so each name stays paired with
        // its FileInfo. For example, [a, thumb/a, b] becomes [a, b] with kept = 2, and the tail is
        // cut.
        var kept = 0;
        for (var i = 0; i < relativeNames.Count; i++)
        {
            if (!ImageEntryClassifier.IsThumbnailPath(relativeNames[i].AsSpan()))
            {
                candidates[kept] = candidates[i];
                relativeNames[kept] = relativeNames[i];
                kept++;
            }
        }

        candidates.RemoveRange(kept, candidates.Count - kept);
        relativeNames.RemoveRange(kept, relativeNames.Count - kept);
    }

    private static FolderScan Materialize(List<FileInfo> candidates, List<string> relativeNames,
        Dictionary<string, string> files, string? initialFile)
    {
        var count = candidates.Count;
        var names = relativeNames.ToArray();
        var infos = candidates.ToArray();
        // The infos array is reordered by the name keys, so infos[i] still matches names[i] after
        // sorting.
        Array.Sort(names, infos, NaturalPathComparer.Instance);

        var pages = new PageEntry[count];
        var paths = new string[count];
        var totalBytes = 0L;
        // This stays 0 when initialFile is null or matches no kept image.
        var initialIndex = 0;

        for (var i = 0; i < count; i++)
        {
            var info = infos[i];
            paths[i] = info.FullName;
            totalBytes += info.Length;
            pages[i] = new PageEntry(
                Index: i,
                Name: names[i],
                EncodedSize: info.Length,
                FormatHint: ImageEntryClassifier.HintFor(names[i].AsSpan()),
                KnownSize: null,
                Modified: new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero));

            // The match ignores case. If several paths match, the last one in sorted order wins.
            if (initialFile is not null && string.Equals(info.FullName, initialFile, StringComparison.OrdinalIgnoreCase))
            {
                initialIndex = i;
            }
        }

        return new FolderScan
        {
            Pages = pages,
            FullPaths = paths,
            Files = files,
            InitialPageIndex = initialIndex,
            TotalBytes = totalBytes
        };
    }

    public required PageEntry[] Pages { get; init; }

    /// <summary>
    /// 페이지 색인 순서의 전체 경로.
    /// </summary>
    public required string[] FullPaths { get; init; }

    /// <summary>
    /// 슬래시로 맞춘 상대 경로에서 전체 경로로 가는 색인.
    /// </summary>
    public required Dictionary<string, string> Files { get; init; }

    public required int InitialPageIndex { get; init; }

    public required long TotalBytes { get; init; }
}
