/*
 * Manages the on-disk work area for upscale jobs by resolving a root folder, creating one uniquely
 * named subfolder per job under it, and naming the sample and result files inside that subfolder.
 * Cleanup works on the root's immediate subfolders. Deleting a single folder is refused unless it
 * lies strictly under the root. DeleteFinished removes every subfolder not in a keep list, and
 * SweepStale removes unkept subfolders whose last write is at least a given age. Measure and
 * SizeOf report counts and byte totals, and I/O or access errors are swallowed so callers get
 * partial figures rather than exceptions.
 */
namespace XView.App.Upscale;

internal static class UpscalePaths
{
    /// <summary>
    /// Age threshold a caller can pass as SweepStale's olderThan; nothing in this class reads it.
    /// </summary>
    internal static readonly TimeSpan StaleAge = TimeSpan.FromDays(1);

    /// <summary>
    /// Recomputed on every access from the per-user local application data folder.
    /// </summary>
    internal static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "xview",
        "upscale");

    /// <summary>
    /// A null or whitespace-only setting falls back to DefaultRoot; otherwise the value is only
    /// trimmed, not made absolute or checked for existence.
    /// </summary>
    internal static string ResolveRoot(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured.Trim();
        }

        return DefaultRoot;
    }

    internal static bool TryCreateWorkDirectory(
        string root,
        out string workDirectory,
        out string? reason)
    {
        // A blank root throws here, outside the try, so it surfaces as an exception rather than as
        // a false result with a reason.
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        workDirectory = string.Empty;
        reason = null;
        try
        {
            // The "N" format gives 32 hex digits without hyphens, so each call gets a fresh folder
            // name, and CreateDirectory also creates a missing root. An invalid root makes
            // GetFullPath throw ArgumentException or NotSupportedException, which the filter below
            // turns into a false result.
            var rootFull = Path.GetFullPath(root);
            var directory = Path.Combine(rootFull, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            workDirectory = directory;
            return true;
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or ArgumentException
            or NotSupportedException)
        {
            // The reason joins the configured root text and the exception message with a pointer
            // to the settings option that holds the work folder.
            reason = "업스케일 작업 폴더를 만들 수 없습니다: " + root + " — " + exception.Message
                + " 설정 › 성능 › 'AI 업스케일 작업 폴더' 를 확인하세요.";
            return false;
        }
    }

    internal static string ResultPath(
        string workDirectory,
        bool isArchive,
        string? outputFormat,
        string modelId)
    {
        // Any character other than a letter, digit, '-' or '_' becomes '_', so the model id adds
        // no separators or dots; e.g. model "4x.ultra sharp", not an archive, format "JPEG" gives
        // "upscaled-4x_ultra_sharp.jpg", and a null format gives ".png".
        var safeModel = new string(modelId.Select(character =>
            char.IsLetterOrDigit(character) || character == '-' || character == '_'
                ? character
                : '_').ToArray());
        var extension = isArchive ? ".zip" : "." + NormalizeFormat(outputFormat);
        return Path.Combine(workDirectory, "upscaled-" + safeModel + extension);
    }

    internal static string SamplePath(string workDirectory) =>
        Path.Combine(workDirectory, "source.png");

    internal static bool TryDeleteWorkDirectory(string? workDirectory, string? root)
    {
        // Only a folder strictly below root is deleted, so a null root, the root itself or a
        // sibling path is refused; a folder that is already gone still counts as success.
        if (string.IsNullOrWhiteSpace(workDirectory) || !IsUnderRoot(workDirectory, root))
        {
            return false;
        }

        try
        {
            if (Directory.Exists(workDirectory))
            {
                Directory.Delete(workDirectory, recursive: true);
            }

            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal static bool TryDeleteWorkDirectoryOf(string? resultPath, string? root) =>
        TryDeleteWorkDirectory(
            string.IsNullOrWhiteSpace(resultPath) ? null : Path.GetDirectoryName(resultPath),
            root);

    /// <summary>
    /// Counts only the root's direct subfolders, each sized over all its nested files; an error
    /// partway through stops the loop and the totals gathered so far are returned.
    /// </summary>
    internal static (int Count, long Bytes) Measure(string? root)
    {
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            return (0, 0);
        }

        var count = 0;
        long bytes = 0;
        try
        {
            foreach (var directory in Directory.EnumerateDirectories(root))
            {
                count++;
                bytes += SizeOf(directory);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return (count, bytes);
    }

    internal static (int Removed, long FreedBytes, int Kept) DeleteFinished(
        string root,
        IReadOnlyCollection<string> keep)
    {
        ArgumentNullException.ThrowIfNull(keep);
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            return (0, 0, 0);
        }

        // Keep entries and enumerated folders are both made absolute, stripped of a trailing
        // separator and compared case-insensitively, so "C:\R\a\" in keep matches an enumerated
        // "c:\r\a".
        var keptFull = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in keep)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                keptFull.Add(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)));
            }
        }

        var removed = 0;
        var kept = 0;
        long freed = 0;
        try
        {
            foreach (var directory in Directory.EnumerateDirectories(root))
            {
                var directoryFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
                if (keptFull.Contains(directoryFull))
                {
                    kept++;
                    continue;
                }

                // Size is read before deleting so it can be added to the freed total; a folder
                // whose delete fails counts as kept and adds nothing to freed.
                var size = SizeOf(directory);
                try
                {
                    Directory.Delete(directory, recursive: true);
                    removed++;
                    freed += size;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    kept++;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return (removed, freed, kept);
    }

    /// <summary>
    /// Sums the lengths of files at every depth; on an I/O or access error it returns the partial
    /// sum, so sizes can be understated.
    /// </summary>
    private static long SizeOf(string directory)
    {
        long bytes = 0;
        try
        {
            foreach (var file in Directory.EnumerateFiles(
                         directory,
                         "*",
                         SearchOption.AllDirectories))
            {
                bytes += new FileInfo(file).Length;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return bytes;
    }

    internal static int SweepStale(
        string root,
        TimeSpan olderThan,
        IReadOnlyCollection<string> keep,
        DateTime now)
    {
        ArgumentNullException.ThrowIfNull(keep);
        if (!Directory.Exists(root))
        {
            return 0;
        }

        // Same normalization as DeleteFinished, so kept folders match regardless of case or a
        // trailing separator.
        var keepFull = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in keep)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                keepFull.Add(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)));
            }
        }

        var removed = 0;
        try
        {
            foreach (var directory in Directory.EnumerateDirectories(root))
            {
                var directoryFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
                if (keepFull.Contains(directoryFull))
                {
                    continue;
                }

                // Age is now minus the folder's UTC last-write time, so now must be UTC for the
                // comparison to hold; with olderThan one day, a folder last written 25 hours ago
                // is deleted, one written 23 hours ago is skipped, and exactly one day counts as
                // stale.
                var lastWrite = Directory.GetLastWriteTimeUtc(directory);
                if (now - lastWrite < olderThan)
                {
                    continue;
                }

                try
                {
                    Directory.Delete(directory, recursive: true);
                    // Folders that fail to delete are skipped silently and not counted.
                    removed++;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return removed;
    }

    private static bool IsUnderRoot(string path, string? root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        try
        {
            var pathFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            var rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            // With root "C:\w", "C:\w\job" passes, while "C:\w" fails the length test and
            // "C:\work" fails because 'o' follows the root instead of a separator.
            return pathFull.Length > rootFull.Length
                && pathFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)
                && pathFull[rootFull.Length] == Path.DirectorySeparatorChar;
        }
        catch (Exception exception) when (exception is ArgumentException
            or NotSupportedException
            or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// After trimming and lower-casing, "jpg" and "jpeg" give "jpg" and "webp" stays; null and any
    /// other value give "png".
    /// </summary>
    private static string NormalizeFormat(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "jpg" or "jpeg" => "jpg",
        "webp" => "webp",
        _ => "png",
    };
}
