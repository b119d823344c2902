namespace XView.App.Upscale;

using System;
using System.IO;
using System.IO.Compression;
using XView.Core.Zip;

/// <summary>
/// Puts an upscaled page back into the archive it came from by swapping that one entry.
/// </summary>
/// <remarks>
/// <para>
/// The new archive is written member by member into a staging file beside the original and
/// only then moved into the original's place, so a failure — a corrupt archive, a full
/// disk — leaves the original untouched and no partial file behind. Every other member is
/// carried over with its name and timestamp.
/// </para>
/// </remarks>
internal static class ZipEntryReplacement
{
    /// <summary>
    /// Replaces <paramref name="entryName"/> inside the archive with the contents of
    /// <paramref name="resultPath"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The entry is matched on its full name exactly as the archive reader reports it. A
    /// name that is no longer present is reported rather than papered over: matching on the
    /// bare file name instead would let an identical page in another folder take the
    /// replacement.
    /// </para>
    /// <para>
    /// The replacement is written into an <see cref="UpscaleReplacement.StagingPathFor"/>
    /// sibling and moved over the original only once the whole new archive is on disk.
    /// </para>
    /// </remarks>
    internal static UpscaleReplacementResult Apply(string archivePath, string entryName, string resultPath)
    {
        if (!File.Exists(archivePath))
        {
            return Failure(UpscaleReplacementError.SourceMissing, "원본 ZIP 이 없습니다.");
        }

        if (!File.Exists(resultPath))
        {
            return Failure(UpscaleReplacementError.ResultMissing, "업스케일 결과 파일이 없습니다.");
        }

        // An empty entry name cannot be matched, so nothing is rebuilt rather than guessing a
        // page.
        if (string.IsNullOrEmpty(entryName))
        {
            return Failure(UpscaleReplacementError.SourceMissing, "ZIP 안에서 이 쪽이 어느 항목인지 알 수 없어 바꾸지 않았습니다.");
        }

        // The staging path is taken before the try so the finally block can always remove whatever
        // was written there.
        string staging = UpscaleReplacement.StagingPathFor(archivePath);
        try
        {
            if (!TryWriteReplacement(archivePath, entryName, resultPath, staging, out string? failure))
            {
                return Failure(UpscaleReplacementError.SourceMissing, failure!);
            }

            // Once the move succeeds the staging file is gone, so the final delete in finally only
            // cleans up after a failure.
            return UpscaleReplacement.MoveIntoPlace(archivePath, staging, Path.GetExtension(archivePath));
        }
        catch (UnauthorizedAccessException ex)
        {
            return Failure(UpscaleReplacementError.AccessDenied, ex.Message);
        }
        catch (IOException ex)
        {
            return Failure(UpscaleReplacementError.IoFailure, ex.Message);
        }
        catch (InvalidDataException ex)
        {
            // A corrupt archive surfaces as InvalidDataException from the zip reader and is
            // reported as an I/O failure with its message.
            return Failure(UpscaleReplacementError.IoFailure, "ZIP 을 읽지 못했습니다: " + ex.Message);
        }
        finally
        {
            // Runs on every path, including the missing-entry return, so no staging file is ever
            // left beside the archive.
            UpscaleReplacement.DeleteStaging(staging);
        }
    }

    /// <summary>
    /// Builds the replacement archive in <paramref name="staging"/>: every member is written
    /// again, the named one with the result's contents. Returns the reason when the entry is
    /// not there, and the caller reports it instead of guessing — see <see cref="Apply"/>.
    /// </summary>
    private static bool TryWriteReplacement(string archivePath, string entryName, string resultPath, string staging, out string? reason)
    {
        reason = null;
        // Names decode as the viewer decodes them, or a legacy CP949 entryName is never found.
        using ZipArchive archive = ZipFile.Open(archivePath, ZipArchiveMode.Read, ZipCentralDirectoryParser.NameEncoding(archivePath));
        // The entry is checked before the staging file is created, so a missing name writes
        // nothing to disk.
        if (archive.GetEntry(entryName) is null)
        {
            reason = "ZIP 안에서 '" + entryName + "' 항목을 찾지 못해 바꾸지 않았습니다.";
            return false;
        }

        using FileStream output = File.Create(staging);
        using ZipArchive rebuilt = new(output, ZipArchiveMode.Create);
        foreach (ZipArchiveEntry source in archive.Entries)
        {
            // Ordinal comparison matches the name exactly as the reader reports it; a differently
            // cased name in the archive is not replaced.
            bool isReplacement = string.Equals(source.FullName, entryName, StringComparison.Ordinal);
            // Every member is recompressed at Optimal level, so other pages keep their bytes and
            // names but not their original compression settings.
            ZipArchiveEntry created = rebuilt.CreateEntry(source.FullName, CompressionLevel.Optimal);
            // The timestamp is copied so untouched pages keep their original dates in the new
            // archive.
            created.LastWriteTime = source.LastWriteTime;

            using Stream destination = created.Open();
            if (isReplacement)
            {
                using FileStream result = File.OpenRead(resultPath);
                result.CopyTo(destination);
                // The replaced member's old contents are never read; continue skips the copy from
                // the source.
                continue;
            }

            using Stream member = source.Open();
            member.CopyTo(destination);
        }

        return true;
    }

    private static UpscaleReplacementResult Failure(UpscaleReplacementError error, string detail) =>
        new(error, null, detail);
}
