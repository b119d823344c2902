using System.IO.Compression;
using XView.Core.Sources;
using XView.Core.Zip;

namespace XView.App.Archives;

/// <summary>Outcome of <see cref="ArchivePageRemoval.Apply"/>.</summary>
/// <param name="BackupPath">The untouched pre-removal copy, or null when nothing was changed.</param>
public sealed record ArchivePageRemovalResult(
    ArchivePageRemovalError Error,
    string? BackupPath,
    string Detail)
{
    /// <summary>
    /// Only a successful result carries a BackupPath; every Fail result carries null.
    /// </summary>
    public bool IsSuccess => Error == ArchivePageRemovalError.None;
}

/// <summary>
/// Rewrites a ZIP-family book without one image page, keeping the original next
/// to the result as a backup. Destructive, so it is never a silent action: the
/// caller asks first and the backup is what makes the answer reversible.
///
/// Removal is by the archive entry the page was decoded from, never by its
/// position in the filtered page list — those lists differ, and guessing by
/// position is how a caller deletes the wrong sheet from a year-long record.
/// </summary>
public static class ArchivePageRemoval
{
    /// <summary>Books a page can be removed from: ZIP and CBZ files.</summary>
    public static bool CanRemoveFrom(string? path) =>
        path is not null
        && (string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetExtension(path), ".cbz", StringComparison.OrdinalIgnoreCase));

    /// <param name="archivePath">The book on disk.</param>
    /// <param name="entryName">
    /// The exact archive entry to drop. Comparison is ordinal, because the names
    /// inside an archive are compared the way the archive stores them — no case
    /// folding, no normalisation that could land on a different entry.
    /// </param>
    public static ArchivePageRemovalResult Apply(string archivePath, string entryName)
    {
        // The checks run in order: extension, then existence, then entry name. The first one to
        // fail decides the error code.
        if (!CanRemoveFrom(archivePath))
        {
            return Fail(ArchivePageRemovalError.NotAnArchive,
                "ZIP·CBZ 책에서만 쪽을 뺄 수 있습니다.");
        }
        if (!File.Exists(archivePath))
        {
            return Fail(ArchivePageRemovalError.SourceMissing, "원본 책이 없습니다.");
        }
        if (string.IsNullOrEmpty(entryName))
        {
            return Fail(ArchivePageRemovalError.EntryMissing,
                "이 쪽이 책 안에서 어느 항목인지 알 수 없어 빼지 않았습니다.");
        }

        // Staging and backup go in the book's own directory so the renames below stay on one
        // volume. A null directory becomes the current directory.
        string directory = Path.GetDirectoryName(archivePath) ?? string.Empty;
        // The staging file starts with a dot, so it reads as unfinished.
        string staging = Path.Combine(
            directory,
            $".{Path.GetFileName(archivePath)}.page-removing-{Guid.NewGuid():N}");
        // Chosen before writing, but it may still collide if another file appears with that name
        // in the meantime.
        string backupPath = ChooseBackupPath(archivePath);

        try
        {
            ArchivePageRemovalError written = TryWriteWithout(archivePath, entryName, staging, out string detail);
            if (written != ArchivePageRemovalError.None)
            {
                return Fail(written, detail);
            }

            // Commit by renames, backup first: at no point does the only copy of
            // the book exist solely at the staging name, and a failure between
            // the two renames leaves the book intact at its original name.
            File.Move(archivePath, backupPath);
            try
            {
                File.Move(staging, archivePath);
            }
            catch
            {
                // Puts the original back under its own name before rethrowing. The outer catch
                // turns the exception into a failure result.
                File.Move(backupPath, archivePath);
                throw;
            }

            return new ArchivePageRemovalResult(ArchivePageRemovalError.None, backupPath, string.Empty);
        }
        catch (UnauthorizedAccessException ex)
        {
            return Fail(ArchivePageRemovalError.AccessDenied, ex.Message);
        }
        catch (IOException ex)
        {
            return Fail(ArchivePageRemovalError.IoFailure, ex.Message);
        }
        catch (InvalidDataException ex)
        {
            return Fail(ArchivePageRemovalError.IoFailure, $"ZIP 을 읽지 못했습니다: {ex.Message}");
        }
        finally
        {
            // Runs on every path. After a successful commit the staging file has already been
            // renamed, so this finds nothing to delete.
            DeleteStaging(staging);
        }
    }

    /// <summary>
    /// Writes every entry of <paramref name="archivePath"/> except the one to
    /// drop. Entries keep their order, names and timestamps, directory entries
    /// included; each is recompressed at the optimal level.
    /// </summary>
    private static ArchivePageRemovalError TryWriteWithout(
        string archivePath, string entryName, string staging, out string detail)
    {
        detail = string.Empty;

        // Names decode as the viewer decodes them, or a legacy CP949 entryName is never found.
        using ZipArchive source = ZipFile.Open(archivePath, ZipArchiveMode.Read, ZipCentralDirectoryParser.NameEncoding(archivePath));
        // Lookup uses GetEntry, but skipping below compares FullName ordinally. With duplicate
        // names, every entry that matches is dropped.
        if (source.GetEntry(entryName) is null)
        {
            detail = $"책 안에서 '{entryName}' 항목을 찾지 못해 빼지 않았습니다.";
            return ArchivePageRemovalError.EntryMissing;
        }

        // Only image pages count. A book left with only metadata or directory entries would be
        // unopenable, so it is refused.
        int remainingImages = 0;
        foreach (ZipArchiveEntry entry in source.Entries)
        {
            if (!string.Equals(entry.FullName, entryName, StringComparison.Ordinal) && IsImage(entry))
            {
                remainingImages++;
            }
        }
        if (remainingImages == 0)
        {
            detail = "이 책의 마지막 쪽입니다. 빼면 열 수 없는 책이 되므로 빼지 않았습니다."
                + " 책 자체를 지우려면 Delete 를 쓰십시오.";
            return ArchivePageRemovalError.LastPage;
        }

        using (FileStream output = File.Create(staging))
        using (ZipArchive destination = new(output, ZipArchiveMode.Create))
        {
            foreach (ZipArchiveEntry entry in source.Entries)
            {
                if (string.Equals(entry.FullName, entryName, StringComparison.Ordinal))
                {
                    continue;
                }

                // Directory entries are copied through the same path; their streams are empty.
                ZipArchiveEntry copy = destination.CreateEntry(entry.FullName, CompressionLevel.Optimal);
                copy.LastWriteTime = entry.LastWriteTime;
                using Stream to = copy.Open();
                using Stream from = entry.Open();
                // Each source entry is decompressed and compressed again. External attributes and
                // comments are not carried over.
                from.CopyTo(to);
            }
        }
        return ArchivePageRemovalError.None;
    }

    /// <summary>An image is anything the comic reader treats as a page — nested paths included.</summary>
    private static bool IsImage(ZipArchiveEntry entry) =>
        !entry.FullName.EndsWith('/')
        && !ImageEntryClassifier.IsExcludedPath(entry.FullName)
        && ImageEntryClassifier.IsImageName(entry.FullName);

    /// <summary>
    /// The untouched original, named after the book so the backup is findable
    /// from the file name alone. A second removal does not risk it: the name is
    /// taken, so it walks to an unused "-2", "-3", … suffix instead.
    /// </summary>
    private static string ChooseBackupPath(string archivePath)
    {
        string directory = Path.GetDirectoryName(archivePath) ?? string.Empty;
        string stem = Path.GetFileNameWithoutExtension(archivePath);
        string extension = Path.GetExtension(archivePath);

        // Example: "vol1.cbz" becomes "vol1.before-page-remove.cbz", then
        // "vol1.before-page-remove-2.cbz" if that one exists.
        string candidate = Path.Combine(directory, $"{stem}.before-page-remove{extension}");
        int suffix = 2;
        while (File.Exists(candidate))
        {
            candidate = Path.Combine(directory, $"{stem}.before-page-remove-{suffix}{extension}");
            suffix++;
        }
        return candidate;
    }

    private static void DeleteStaging(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A leftover dot-file is invisible and harmless; the result above is
            // already final and reporting a cleanup slip would hide the truth.
        }
    }

    private static ArchivePageRemovalResult Fail(ArchivePageRemovalError error, string detail) =>
        new(error, null, detail);
}
