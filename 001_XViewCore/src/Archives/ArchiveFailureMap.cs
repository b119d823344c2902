/*
 * Turns exceptions raised while opening or reading an archive into the two public error enums: one
 * table for per-entry reads (SourceError) and one for open-time inspection (OpenError). IsExpected
 * decides which exceptions callers catch at all. The two mappers then choose a reason from the
 * exception type alone.
 */
using SharpCompress.Common;
using XView.Abstractions;

namespace XView.Core.Archives;

/// <summary>
/// 압축 라이브러리의 예외를 공개 사유로 옮긴다. 본문을 붙이지 않는다 — 예외 메시지에는 호스트 경로가 섞일 수 있다.
/// </summary>
internal static class ArchiveFailureMap
{
    /// <summary>
    /// Compared with IOException.HResult so that this one I/O failure maps to NoSpace instead of
    /// the generic IoFailure.
    /// </summary>
    private const int HResultDiskFull = unchecked((int)0x80070070);

    /// <summary>라이브러리의 예상 실패인지 가린다.</summary>
    public static bool IsExpected(Exception exception)
    {
        return exception is SharpCompressException or IOException or NotSupportedException or UnauthorizedAccessException;
    }

    public static SourceError ToSourceError(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // Arms are tested top to bottom. EndOfStreamException and the HResult check sit above the
        // plain IOException arm because they are IOException cases too, and the plain arm would
        // otherwise catch them first.
        return exception switch
        {
            CryptographicException => SourceError.PasswordRequired,
            MultiVolumeExtractionException or MultipartStreamRequiredException or IncompleteArchiveException
                => SourceError.Truncated,
            InvalidFormatException or ExtractionException or ArchiveException => SourceError.Corrupt,
            EndOfStreamException => SourceError.Truncated,
            IOException io when io.HResult == HResultDiskFull => SourceError.NoSpace,
            IOException => SourceError.IoFailure,
            NotSupportedException => SourceError.Unsupported,
            _ => SourceError.IoFailure
        };
    }

    public static OpenError ToOpenError(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // The same first-match rule applies here. FileNotFoundException and
        // DirectoryNotFoundException derive from IOException and must come before it, or a missing
        // file would report Corrupt instead of NotFound. Unlisted types also end as Corrupt.
        return exception switch
        {
            CryptographicException => OpenError.PasswordRequired,
            MultipartStreamRequiredException or MultiVolumeExtractionException or IncompleteArchiveException
                => OpenError.UnsupportedMultiVolume,
            InvalidFormatException => OpenError.UnsupportedFormat,
            ArchiveException or ExtractionException => OpenError.Corrupt,
            UnauthorizedAccessException => OpenError.AccessDenied,
            FileNotFoundException => OpenError.NotFound,
            DirectoryNotFoundException => OpenError.NotFound,
            NotSupportedException => OpenError.UnsupportedFormat,
            IOException => OpenError.Corrupt,
            _ => OpenError.Corrupt
        };
    }
}
