using XView.Core.Sources;

namespace XView.Core.Library;

/// <summary>
/// Scans the parent folder for the book list: the sibling books whose
/// extension the filter has on.
/// </summary>
/// <remarks>
/// It collects the matching entries and sorts them by name; any other ordering
/// is
/// applied in memory afterward by the caller, so the value is the natural book
/// order. The slow directory enumeration runs on a background thread, awaited
/// without blocking; hidden and system entries are skipped.
/// </remarks>
public static class SiblingBookScanner
{
    /// <summary>
    /// Builds the book list around a book path.
    /// </summary>
    /// <param name="bookPath">The current book's path.</param>
    /// <param name="extensions">The extension set the input switches actually chose.</param>
    /// <param name="ct">A token that stops the scan early.</param>
    /// <returns>The list when it was built, otherwise a failure.</returns>
    public static ValueTask<BookNeighborhoodResult> ScanAsync(
        string bookPath, FolderListExtensions extensions, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(bookPath);
        ArgumentNullException.ThrowIfNull(extensions);

        // The enumeration runs on the thread pool; passing the token to Task.Run also cancels a
        // scan that has not yet started.
        return new ValueTask<BookNeighborhoodResult>(Task.Run(() => Scan(bookPath, extensions, ct), ct));
    }

    private static BookNeighborhoodResult Scan(
        string bookPath,
        FolderListExtensions extensions,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        string currentFull;
        try
        {
            // The trailing separator is trimmed so a folder path still has a parent and its own
            // name for GetDirectoryName and GetFileName.
            currentFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(bookPath));
        }
        catch (ArgumentException ex)
        {
            return BookNeighborhoodResult.Fail(NeighborhoodError.InvalidPath, ex.Message);
        }
        catch (PathTooLongException ex)
        {
            return BookNeighborhoodResult.Fail(NeighborhoodError.InvalidPath, ex.Message);
        }
        catch (NotSupportedException ex)
        {
            return BookNeighborhoodResult.Fail(NeighborhoodError.InvalidPath, ex.Message);
        }

        var directory = Path.GetDirectoryName(currentFull);
        // A root path has no parent folder, so there is no list to build.
        if (string.IsNullOrEmpty(directory))
        {
            return BookNeighborhoodResult.Fail(
                NeighborhoodError.InvalidPath,
                "형제를 찾을 부모 폴더가 없다");
        }

        return Collect(directory, Path.GetFileName(currentFull), extensions, ct);
    }

    private static BookNeighborhoodResult Collect(
        string directory, string currentName, FolderListExtensions extensions, CancellationToken ct)
    {
        // IgnoreInaccessible is false, so a denied folder becomes an AccessDenied failure instead
        // of a silently short list.
        var enumerateOptions = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = false,
            ReturnSpecialDirectories = false,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
        };

        var collected = new List<BookEntry>();
        var unplayableCount = 0;
        try
        {
            foreach (var item in new DirectoryInfo(directory).EnumerateFileSystemInfos("*", enumerateOptions))
            {
                ct.ThrowIfCancellationRequested();

                var name = item.Name;
                if (!IsCandidate(item, name))
                {
                    continue;
                }

                // An entry whose extension is on goes into the list; a built-in type that is
                // filtered off is only counted as unplayable.
                if (extensions.Contains(name))
                {
                    collected.Add(Describe(item, name));
                    continue;
                }

                // Files with unknown extensions are neither listed nor counted.
                if (FolderListExtensions.IsKnown(name))
                {
                    unplayableCount++;
                }
            }
        }
        catch (DirectoryNotFoundException ex)
        {
            return BookNeighborhoodResult.Fail(NeighborhoodError.DirectoryNotFound, ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            return BookNeighborhoodResult.Fail(NeighborhoodError.AccessDenied, ex.Message);
        }
        catch (IOException ex)
        {
            return BookNeighborhoodResult.Fail(NeighborhoodError.IoFailure, ex.Message);
        }

        var entries = collected.ToArray();
        // Only the name order is applied here; any other sort is done by the caller.
        Array.Sort(entries, BookEntryComparer.NameAscending);

        return BookNeighborhoodResult.Ok(new BookNeighborhood(directory, entries, currentName, unplayableCount));
    }

    private static BookEntry Describe(FileSystemInfo entry, string name)
    {
        var isDirectory = entry is DirectoryInfo;
        var length = 0L;
        if (entry is FileInfo file)
        {
            try
            {
                // If the length cannot be read the size is recorded as zero and the entry stays in
                // the list.
                length = file.Length;
            }
            catch (IOException)
            {
                length = 0L;
            }
        }

        return new BookEntry(name, isDirectory, entry.LastWriteTimeUtc, length);
    }

    private static bool IsCandidate(FileSystemInfo entry, string name)
    {
        // Folders are never candidates, so a folder book never enters this list even though
        // Describe handles DirectoryInfo.
        if (entry is not FileInfo)
        {
            return false;
        }

        return !ImageEntryClassifier.IsExcludedPath(name.AsSpan());
    }
}
