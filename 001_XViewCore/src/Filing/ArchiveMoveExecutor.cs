/*
 * Moves one file to an archive location and reports the outcome as a FilingResult value instead of
 * throwing. MoveAsync reads the source length, then either renames the file within one volume or
 * copies it into a uniquely named temp file in the target directory. On the copy path it checks
 * the temp's length, adds a SHA-256 comparison when Content verification is asked for, renames the
 * temp onto the target, and then deletes the source. Any failure before that rename goes through
 * WithLeftoverNote, so a stray temp file is either removed or named in the result's Detail.
 */
using System.Security.Cryptography;

namespace XView.Core.Filing;

/// <summary>
/// 아카이브 이동의 실제 I/O 다. 같은 볼륨이면 이름만 바꾼다. 아니면 임시 파일로 베끼고,
/// 길이와 (검증에 따라) 해시를 맞춰 본 뒤 옮기고 원본을 지운다.
/// </summary>
internal class ArchiveMoveExecutor
{
    /// <summary>
    /// 1 MiB (1,048,576 bytes) per read, so a 3 MiB file that fills the buffer on each read reports
    /// Copying progress three times: 1048576, 2097152 and 3145728 of 3145728.
    /// </summary>
    const int CopyBufferBytes = 1 << 20;
    /// <summary>
    /// Temp names are this prefix plus 32 hex digits from a new Guid plus ".tmp", which makes
    /// leftovers easy to recognise in the archive folder.
    /// </summary>
    const string TempPrefix = ".xview-filing-";

    /// <summary>
    /// The length read here is the total for every progress report and the expected size that
    /// VerifyAsync checks the copy against.
    /// </summary>
    internal virtual async ValueTask<FilingResult> MoveAsync(
        string sourcePath, string targetPath,
        FilingVerification verification, IProgress<FilingProgress>? progress,
        CancellationToken ct)
    {
        long total;

        try
        {
            // A missing source throws FileNotFoundException, an IOException, which
            // FilingFailureMap maps to SourceMissing.
            total = new FileInfo(sourcePath).Length;
        }
        catch (IOException ex)
        {
            return FilingFailureMap.ToResult(ex, sourcePath, targetPath);
        }

        progress?.Report(new FilingProgress(FilingPhase.Preparing, 0, total));

        // A same-volume move never touches the file's bytes, so no verification runs and the
        // verification argument is ignored.
        if (IsSameVolume(sourcePath, targetPath))
            return Rename(sourcePath, targetPath, total, progress);

        return await CopyThenDeleteAsync(
            sourcePath, targetPath, total, verification, progress, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Virtual, so a subclass can replace the volume decision without touching the move logic.
    /// </summary>
    internal virtual bool IsSameVolume(string sourcePath, string targetPath) =>
        FilingPaths.AreSameVolume(sourcePath, targetPath);

    /// <summary>
    /// Virtual and opened with FileShare.Read; VerifyAsync uses it to re-read the finished temp
    /// copy from disk.
    /// </summary>
    internal virtual async ValueTask<byte[]> ComputeFileDigestAsync(
        string path, CancellationToken ct)
    {
        FileStream stream = new(path,
            new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.Read,
                Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
            });

        await using (stream.ConfigureAwait(false))
        {
            return await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        }
    }

    /// <summary>볼륨 안의 단순 이름 변경 — 원본 바이트가 닿지 않는다.</summary>
    static FilingResult Rename(
        string sourcePath, string targetPath, long total, IProgress<FilingProgress>? progress)
    {
        try
        {
            File.Move(sourcePath, targetPath);
        }
        catch (IOException ex)
        {
            return FilingFailureMap.ToResult(ex, sourcePath, targetPath);
        }
        catch (UnauthorizedAccessException ex)
        {
            return FilingFailureMap.ToResult(ex, sourcePath, targetPath);
        }

        progress?.Report(new FilingProgress(FilingPhase.Finishing, total, total));
        return FilingResult.Filed(sourcePath, targetPath, total,
            atomicRename: true, bookWasClosed: false);
    }

    async ValueTask<FilingResult> CopyThenDeleteAsync(
        string sourcePath, string targetPath, long total,
        FilingVerification verification, IProgress<FilingProgress>? progress,
        CancellationToken ct)
    {
        string targetDir = Path.GetDirectoryName(targetPath) ?? string.Empty;
        // The temp goes in the target's own directory, so Finish only needs a rename there. When
        // the target has no directory part, the empty string makes this path relative to the
        // current directory.
        string tempPath = Path.Combine(targetDir, TempPrefix + Guid.NewGuid().ToString("N") + ".tmp");
        byte[]? sourceDigest;

        try
        {
            // A null digest means no content hash was taken, and VerifyAsync then checks the
            // length only.
            sourceDigest = await CopyToTempAsync(
                sourcePath, tempPath, total, verification, progress, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return WithLeftoverNote(
                FilingResult.Fail(FilingOutcome.Canceled, sourcePath, targetPath, null, false),
                tempPath);
        }
        catch (IOException ex)
        {
            return WithLeftoverNote(FilingFailureMap.ToResult(ex, sourcePath, targetPath), tempPath);
        }
        catch (UnauthorizedAccessException ex)
        {
            return WithLeftoverNote(FilingFailureMap.ToResult(ex, sourcePath, targetPath), tempPath);
        }

        FilingResult? verified = await VerifyAsync(
            tempPath, sourcePath, targetPath, total, sourceDigest,
            progress, ct).ConfigureAwait(false);

        // A non-null result from VerifyAsync is a refusal or failure; null means the copy passed.
        if (verified is { } refused)
            return WithLeftoverNote(refused, tempPath);

        return Finish(sourcePath, targetPath, tempPath, total, progress);
    }

    /// <summary>
    /// The source is shared for reading only, so writers are kept out during the copy. The temp is
    /// opened with CreateNew and no sharing, and is preallocated to the source length.
    /// </summary>
    static async ValueTask<byte[]?> CopyToTempAsync(
        string sourcePath, string tempPath, long total,
        FilingVerification verification, IProgress<FilingProgress>? progress,
        CancellationToken ct)
    {
        FileStream source = new(sourcePath,
            new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.Read,
                Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
            });

        await using (source.ConfigureAwait(false))
        {
            // CreateNew — 같은 이름의 파일이 이미 있으면 덮어쓰지 않는다.
            FileStream temp = new(tempPath,
                new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    Share = FileShare.None,
                    Options = FileOptions.Asynchronous,
                    PreallocationSize = total,
                });

            await using (temp.ConfigureAwait(false))
            {
                return await PumpAsync(source, temp, total, verification, progress, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// 원본을 한 번 읽어 임시 파일에 쓴다. 검증이 Full 이면 그 길에 원본의 SHA-256 을 함께 잰다.
    /// </summary>
    static async ValueTask<byte[]?> PumpAsync(
        FileStream source, FileStream temp, long total,
        FilingVerification verification, IProgress<FilingProgress>? progress,
        CancellationToken ct)
    {
        using IncrementalHash? hash = verification == FilingVerification.Content
            ? IncrementalHash.CreateHash(HashAlgorithmName.SHA256)
            : null;

        byte[] buffer = new byte[CopyBufferBytes];
        long done = 0;

        while (true)
        {
            // Cancellation is checked before every chunk; the resulting exception reaches
            // CopyThenDeleteAsync, which turns it into Canceled and cleans up the temp.
            ct.ThrowIfCancellationRequested();

            int read = await source.ReadAsync(buffer, ct).ConfigureAwait(false);
            // A zero-byte read is end of file, so an empty source writes nothing and still
            // flushes.
            if (read == 0) break;

            await temp.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            // The hash is fed the same bytes that were written, so the source is read only once.
            hash?.AppendData(buffer, 0, read);

            done += read;
            progress?.Report(new FilingProgress(FilingPhase.Copying, done, total));
        }

        // Flushing before the streams close makes sure the temp holds every byte before
        // VerifyAsync measures its length.
        await temp.FlushAsync(ct).ConfigureAwait(false);
        return hash?.GetCurrentHash();
    }

    async ValueTask<FilingResult?> VerifyAsync(
        string tempPath, string sourcePath, string targetPath, long total,
        byte[]? sourceDigest, IProgress<FilingProgress>? progress, CancellationToken ct)
    {
        progress?.Report(new FilingProgress(FilingPhase.Verifying, total, total));

        try
        {
            // The length check runs whatever the verification mode, so a short copy of a 5000-byte
            // source that left 4096 bytes fails with both numbers in Detail.
            long copiedLength = new FileInfo(tempPath).Length;
            if (copiedLength != total)
            {
                return FilingResult.Fail(FilingOutcome.VerificationFailed, sourcePath, targetPath,
                    $"길이가 다르다: {copiedLength} != {total}");
            }

            if (sourceDigest is null)
                return null;

            byte[] copiedDigest = await ComputeFileDigestAsync(tempPath, ct).ConfigureAwait(false);

            // Compares the digest of the bytes read from the source with a fresh digest of the
            // temp as it now sits on disk.
            if (!copiedDigest.AsSpan().SequenceEqual(sourceDigest))
            {
                return FilingResult.Fail(FilingOutcome.VerificationFailed, sourcePath, targetPath,
                    "복사본의 SHA-256 이 다르다");
            }

            return null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation during hashing still yields a result here, not an exception, so the
            // caller can attach the leftover note.
            return FilingResult.Fail(FilingOutcome.Canceled, sourcePath, targetPath, null, false);
        }
        catch (IOException ex)
        {
            return FilingFailureMap.ToResult(ex, sourcePath, targetPath);
        }
        catch (UnauthorizedAccessException ex)
        {
            return FilingFailureMap.ToResult(ex, sourcePath, targetPath);
        }
    }

    static FilingResult Finish(
        string sourcePath, string targetPath, string tempPath, long total,
        IProgress<FilingProgress>? progress)
    {
        progress?.Report(new FilingProgress(FilingPhase.Finishing, total, total));

        try
        {
            // If this rename fails, the source is untouched and the temp is cleaned up or
            // reported.
            File.Move(tempPath, targetPath);
        }
        catch (IOException ex)
        {
            return WithLeftoverNote(FilingFailureMap.ToResult(ex, sourcePath, targetPath), tempPath);
        }
        catch (UnauthorizedAccessException ex)
        {
            return WithLeftoverNote(FilingFailureMap.ToResult(ex, sourcePath, targetPath), tempPath);
        }

        // 타깃은 이미 생겼다 — 원본을 못 지우면 CopiedButSourceRemains 로 알린다.
        try
        {
            // By now the target exists, so a failed delete reports CopiedButSourceRemains without
            // a temp note, because the temp has already become the target.
            File.Delete(sourcePath);
        }
        catch (IOException ex)
        {
            return FilingResult.Fail(FilingOutcome.CopiedButSourceRemains,
                sourcePath, targetPath, ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            return FilingResult.Fail(FilingOutcome.CopiedButSourceRemains,
                sourcePath, targetPath, ex.Message);
        }

        return FilingResult.Filed(sourcePath, targetPath, total,
            atomicRename: false, bookWasClosed: false);
    }

    /// <summary>
    /// 임시 파일이 남은 결과에 그 경로를 붙인다. 지울 수 있으면 지우고, 못 지웠으면 경로를
    /// 실패 사유에 남겨, 사용자가 보관 폴더에 XView 파일이 남은 까닭과 정리할 곳을 알게 한다.
    /// </summary>
    static FilingResult WithLeftoverNote(FilingResult result, string tempPath)
    {
        // File.Delete does not throw for a path that does not exist, so when the temp was never
        // created the result passes through unchanged.
        if (TryDeleteTemp(tempPath))
            return result;

        // The note is appended to the existing Detail, keeping the original failure reason in
        // front.
        return result with
        {
            Detail = $"{result.Detail} (임시 파일이 남았다: {tempPath})",
        };
    }

    /// <summary>
    /// Only IOException and UnauthorizedAccessException count as a failed delete; any other
    /// exception propagates to the caller.
    /// </summary>
    static bool TryDeleteTemp(string tempPath)
    {
        try
        {
            File.Delete(tempPath);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
