using System.IO.Compression;
using SharpCompress.Archives;
using SharpCompress.Common;
using XView.Core.Sources;

namespace XView.App.Translate;

/// <summary>
/// The server takes books as ZIP only, so a RAR/CBR/7Z/CB7 book is repacked first: its images, in
/// the archive's own order and under their own names, into a new zip.
/// </summary>
internal static class TranslateArchivePacker
{
    internal static bool TryPack(string sourcePath, string zipPath, CancellationToken cancellationToken, out string? error)
    {
        try
        {
            var packed = 0;
            using (var archive = ArchiveFactory.OpenArchive(new FileInfo(sourcePath)))
            using (var output = File.Create(zipPath))
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
            {
                foreach (var entry in archive.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var name = (entry.Key ?? string.Empty).Replace('\\', '/');
                    if (entry.IsDirectory
                        || ImageEntryClassifier.IsExcludedPath(name.AsSpan())
                        || !ImageEntryClassifier.IsImageName(name.AsSpan()))
                    {
                        continue;
                    }

                    // Pages are already compressed images; storing them keeps the repack quick.
                    var created = zip.CreateEntry(name, CompressionLevel.NoCompression);
                    if (entry.LastModifiedTime is { } modified && modified.Year is >= 1980 and <= 2107)
                    {
                        created.LastWriteTime = modified;
                    }

                    using var from = entry.OpenEntryStream();
                    using var to = created.Open();
                    from.CopyTo(to);
                    packed++;
                }
            }

            error = packed == 0 ? "책에 번역할 그림이 없습니다." : null;
            return packed > 0 || Discard(zipPath, false);
        }
        catch (OperationCanceledException)
        {
            Discard(zipPath, false);
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or SharpCompressException)
        {
            error = "책을 ZIP 으로 다시 묶지 못했습니다: " + exception.Message;
            return Discard(zipPath, false);
        }
    }

    private static bool Discard(string zipPath, bool result)
    {
        try
        {
            File.Delete(zipPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return result;
    }
}
