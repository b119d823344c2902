/*
 * Recognizes ZIP-based archives and opens them as page sources. CanOpen checks a 4-byte header
 * against the ZIP record signatures and rejects headers of other known formats. When neither
 * applies, it falls back to the .cbz or .zip extension. Opening takes a shared read handle, parses
 * the central directory, builds the page list and checks it against the open limits. The handle
 * passes to the new ZipPageSource only on success; every other path closes it in finally.
 */
using Microsoft.Win32.SafeHandles;
using XView.Abstractions;
using XView.Core.Zip;

namespace XView.Core.Sources;

public sealed class ZipPageSourceFactory : IPageSourceFactory
{
    public const int RecommendedPriority = 100;

    public string Name
    {
        get { return "zip"; }
    }

    public bool CanOpen(in SourceProbe probe)
    {
        if (probe.IsDirectory)
        {
            return false;
        }

        ReadOnlySpan<byte> header = probe.Header;
        // Headers shorter than 4 bytes skip sniffing and go straight to the extension check.
        if (header.Length >= 4)
        {
            if (IsZipSignature(header))
            {
                return true;
            }

            // A known foreign signature overrides the extension, so a misnamed RAR or image file
            // with a .zip name is refused.
            if (IsForeignSignature(header))
            {
                return false;
            }
        }

        return HasArchiveExtension(probe.Path);
    }

    /// <summary>
    /// The in parameter is copied into an ordinary argument because async methods cannot take in
    /// parameters.
    /// </summary>
    public ValueTask<OpenResult> OpenAsync(BookId id, string path, in OpenOptions options, CancellationToken ct)
    {
        return OpenCoreAsync(id, path, options, ct);
    }

    private static async ValueTask<OpenResult> OpenCoreAsync(
        BookId id, string path, OpenOptions options, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        SafeFileHandle? handle = null;
        try
        {
            // A file removed after this check is caught later as FileNotFoundException or
            // IOException.
            if (!File.Exists(path))
            {
                return OpenResult.Fail(OpenError.NotFound, path);
            }

            // Delete sharing lets the file be renamed or removed while open; failures then show up
            // as IoFailure on later reads.
            handle = File.OpenHandle(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete,
                FileOptions.RandomAccess | FileOptions.Asynchronous,
                0L);
            long length = RandomAccess.GetLength(handle);

            ZipIndexResult parsed = await ZipCentralDirectoryParser
                .ParseAsync(handle, length, options.FilenameCodePage, ct)
                .ConfigureAwait(false);
            if (!parsed.IsSuccess)
            {
                // Every parse failure is reported as Corrupt, with the parser's error text as the
                // detail.
                return OpenResult.Fail(OpenError.Corrupt, parsed.Error);
            }

            OpenResult result = Assemble(id, parsed.Index!, options, handle);
            if (result.IsSuccess)
            {
                // Clearing handle hands ownership to the source, so finally does not close it;
                // failed results leave handle set and it is disposed.
                handle = null;
            }

            return result;
        }
        catch (UnauthorizedAccessException ex)
        {
            return OpenResult.Fail(OpenError.AccessDenied, ex.Message);
        }
        catch (FileNotFoundException ex)
        {
            return OpenResult.Fail(OpenError.NotFound, ex.Message);
        }
        catch (DirectoryNotFoundException ex)
        {
            return OpenResult.Fail(OpenError.NotFound, ex.Message);
        }
        catch (IOException ex)
        {
            return OpenResult.Fail(OpenError.IoFailure, ex.Message);
        }
        finally
        {
            handle?.Dispose();
        }
    }

    private static OpenResult Assemble(BookId id, ZipEntryIndex index, in OpenOptions options, SafeFileHandle ownedHandle)
    {
        // Spanned archives are rejected before any page list is built.
        if (index.IsSpanned)
        {
            return OpenResult.Fail(OpenError.UnsupportedFormat, "분할(다중 디스크) ZIP 입니다");
        }

        SourceOpenLimits limits = SourceOpenLimits.From(options);
        ZipPageList pageList = ZipPageListBuilder.Build(index);
        // The total is checked before the empty and encrypted checks, so oversized archives report
        // TooLarge first.
        if (pageList.TotalUncompressedBytes > limits.MaxTotalBytes)
        {
            return OpenResult.Fail(OpenError.TooLarge, "압축 해제 총 크기가 방어 한도를 넘습니다");
        }

        if (pageList.Pages.Length == 0)
        {
            return OpenResult.Fail(OpenError.Empty, "이미지 엔트리가 0장입니다");
        }

        // Partly encrypted archives still open; their encrypted pages fail with PasswordRequired
        // when read.
        if (pageList.IsFullyEncrypted)
        {
            return OpenResult.Fail(OpenError.PasswordRequired, "모든 페이지가 암호화되어 있습니다");
        }

        return OpenResult.Ok(new ZipPageSource(id, ownedHandle, index, pageList, limits.MaxEntryBytes));
    }

    private static bool IsZipSignature(ReadOnlySpan<byte> header)
    {
        // The shared two-byte prefix is checked first; the next two bytes must then match one of
        // three record types.
        if (header[0] != 0x50 || header[1] != 0x4B)
        {
            return false;
        }

        return (header[2] == 0x03 && header[3] == 0x04)
            || (header[2] == 0x05 && header[3] == 0x06)
            || (header[2] == 0x07 && header[3] == 0x08);
    }

    private static bool IsForeignSignature(ReadOnlySpan<byte> header)
    {
        return header.StartsWith("Rar!"u8)
            || header.StartsWith(SevenZipSignature)
            || header.StartsWith(PngSignature)
            || header.StartsWith("RIFF"u8)
            || header.StartsWith(JpegSignature)
            || header.StartsWith("GIF8"u8);
    }

    private static ReadOnlySpan<byte> SevenZipSignature
    {
        get { return (ReadOnlySpan<byte>)new byte[] { 0x37, 0x7A, 0xBC, 0xAF }; }
    }

    private static ReadOnlySpan<byte> PngSignature
    {
        get { return (ReadOnlySpan<byte>)new byte[] { 0x89, 0x50, 0x4E, 0x47 }; }
    }

    private static ReadOnlySpan<byte> JpegSignature
    {
        get { return (ReadOnlySpan<byte>)new byte[] { 0xFF, 0xD8, 0xFF }; }
    }

    private static bool HasArchiveExtension(ReadOnlySpan<char> path)
    {
        // Matching ignores case, so .CBZ and .Zip also pass.
        return path.EndsWith(".cbz", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
    }
}
