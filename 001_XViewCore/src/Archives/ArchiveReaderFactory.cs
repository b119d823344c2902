/*
 * Builds the library archive object for a RAR or 7z file from the caller's open options, applying
 * the password and an optional forced code page for file names.
 */
using System.Text;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Readers;
using XView.Abstractions;

namespace XView.Core.Archives;

/// <summary>형식에 맞는 라이브러리 리더를 만든다.</summary>
internal static class ArchiveReaderFactory
{
    /// <summary>
    /// The static constructor runs before Open's first use, so the provider is in place before
    /// BuildOptions can call Encoding.GetEncoding.
    /// </summary>
    static ArchiveReaderFactory()
    {
        // 레거시 코드페이지(cp949 등)로 파일명 바이트를 복원하려면 공급자 등록이 먼저다.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static IArchive Open(ArchiveFormat format, string path, in OpenOptions options)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        var readerOptions = BuildOptions(in options);
        var file = new FileInfo(path);

        // Any other format throws ArgumentOutOfRangeException. ArchiveFailureMap.IsExpected does
        // not match it, so it leaves Inspect as an exception instead of becoming an OpenError.
        return format switch
        {
            ArchiveFormat.Rar => RarArchive.OpenArchive(file, readerOptions),
            ArchiveFormat.SevenZip => SevenZipArchive.OpenArchive(file, readerOptions),
            _ => throw new ArgumentOutOfRangeException(nameof(format))
        };
    }

    private static ReaderOptions BuildOptions(in OpenOptions options)
    {
        var readerOptions = new ReaderOptions { Password = options.Password };

        // With no code page set, the library's default file-name decoding is kept.
        if (options.FilenameCodePage is { } codePage)
        {
            // 지정된 코드페이지로 파일명을 읽는다.
            readerOptions.ArchiveEncoding.Forced = Encoding.GetEncoding(codePage);
        }

        return readerOptions;
    }
}
