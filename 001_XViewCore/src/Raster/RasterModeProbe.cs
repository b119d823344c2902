using System.Buffers;
using XView.Abstractions;
using XView.Core.Codecs;

namespace XView.Core.Raster;

/// <summary>
/// 파일이 "큰 페이지" 축에 속하는지 한 번의 짧은 헤더 읽기로 판정한다. 픽셀은 디코드하지 않으므로 거대 영상에서도 빠르다 —
/// TIFF 는 매직으로, 일반 래스터(RAW 포함)는 등록된 디코더들의 <see cref="IImageDecoder.TryReadInfo"/> 로 판정한다.
/// 화면·프리페치 계획을 세우기 전에 부른다.
/// </summary>
public static class RasterModeProbe
{
    /// <summary>차원을 읽는 데 필요할 수 있는 앞머리 크기 — IFD 가 파일 앞쪽에 몰려 있다는 관찰에 기댄 값.</summary>
    public const int HeaderBytes = 64 * 1024;

    /// <summary>앞머리를 인식한 디코더 후보의 상한.</summary>
    private const int MaxCandidates = 4;

    /// <summary>
    /// 페이지 크기(픽셀당 4바이트)가 페이지 버퍼의 할당 한도를 넘는가. 이때 TIFF 는 <see cref="TiffRasterReader"/> 로,
    /// 나머지 거대 영상은 코덱의 페이지 축소 디코드로 길을 바꾼다. 차원만으로 판정해서 버퍼·전신 펼침을 짓지 않는다.
    /// </summary>
    public static bool ExceedsPageBuffer(PageDimensions size) =>
        size.IsValid && (long)size.Width * size.Height * 4L > int.MaxValue;

    /// <summary>
    /// 파일이 처리 엔진의 <i>페이지 축</i>에 속하는가 — TIFF 거나, 등록된 디코더가 인식하는 거대 영상인가. 폴더 가상 쪽 브라우저가 이 한 곳을 쓰므로 RAW 판정이 양쪽에서 어긋나지 않는다.
    /// </summary>
    public static bool BelongsToRasterAxis(string path, IDecoderRegistry decoders)
    {
        // Path and registry are checked here even though both callees check again, so a bad
        // argument fails before any file is touched.
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(decoders);

        // The TIFF magic test is cheap and needs no decoder, so it runs first; any TIFF belongs to
        // the axis whatever its size.
        return LooksLikeTiff(path) || IsOversizedImage(path, decoders);
    }

    /// <summary>파일이 거대 영상 축에 속하는가 — 원본 차원이 페이지 버퍼 한도를 넘는가.</summary>
    public static bool IsOversizedImage(string path, IDecoderRegistry decoders)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(decoders);

        // An unreadable size counts as not oversized, so files whose headers no decoder recognises
        // stay off the page axis.
        return TryGetFullSize(path, decoders, out var size) && ExceedsPageBuffer(size);
    }

    /// <summary>
    /// 원본 픽셀 차원을 한 번의 짧은 헤더 읽기로 판정한다. 화면 계획은 크기만 필요하니 디코드 없이 읽는다 —
    /// 등록된 디코더들의 <see cref="IImageDecoder.TryReadInfo"/> 로.
    /// TIFF 가 64KB 머리 판독으로 차원을 못 얻으면(IFD 가 파일 뒤쪽에 있는 경우 등), 가벼운 <i>열기</i>로 한 번 더
    /// 본다 — 거대 영상을 처리할 수 없다고 틀린 판정을 굳히지 않는다.
    /// </summary>
    public static bool TryGetFullSize(string path, IDecoderRegistry decoders, out PageDimensions size)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(decoders);

        // The fast path reads at most 64 KiB and never opens a reader.
        if (TryReadSize(path, decoders, out size))
        {
            return true;
        }

        // Only TIFF gets the slower open fallback; for other formats a failed header read is
        // final.
        return LooksLikeTiff(path) && TryReadSizeByOpening(path, decoders, out size);
    }

    /// <summary>
    /// 앞머리만으로 차원을 얻지 못한 TIFF 의 차원을 — 리더를 한 번 열어 확정한다. 리더는 넘기지 않고 바로 닫는다.
    /// </summary>
    private static bool TryReadSizeByOpening(string path, IDecoderRegistry decoders, out PageDimensions size)
    {
        size = default;
        // Open can take the codec path if the signature check disagrees with the magic test, so
        // success here does not guarantee a TIFF reader.
        var opened = RasterReaderFactory.Open(path, decoders);

        if (!opened.IsSuccess || opened.Reader == null)
        {
            return false;
        }

        // The reader is disposed at once, so only the size leaves this method and no file handle
        // is kept.
        using (opened.Reader)
        {
            size = opened.Reader.FullSize;
        }

        // A reader that opens but reports an invalid size still counts as a failure, so callers
        // never get a zero size with true.
        return size.IsValid;
    }

    private static bool LooksLikeTiff(string path)
    {
        Span<byte> magic = stackalloc byte[4];

        try
        {
            using var stream = File.OpenRead(path);

            // Files shorter than four bytes cannot carry a TIFF header.
            if (stream.ReadAtLeast(magic, magic.Length, throwOnEndOfStream: false) < magic.Length)
            {
                return false;
            }
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }

        var little = magic[0] == (byte)'I' && magic[1] == (byte)'I';
        var big = magic[0] == (byte)'M' && magic[1] == (byte)'M';

        if (!little && !big)
        {
            return false; // 바이트 순서 표식(II/MM)이 아니다
        }

        // The version word is read in the byte order the marker names, so II 2A 00 and MM 00 2A
        // both give 42.
        var version = little ? magic[2] | (magic[3] << 8) : (magic[2] << 8) | magic[3];

        // 42 is classic TIFF and 43 is BigTIFF; both take the TIFF path.
        return version is 42 or 43;
    }

    /// <summary>
    /// 파일 앞머리만 읽어 원본 픽셀 차원을 판독한다. 등록된 디코더들이 버퍼를 보고 인식하고, <see cref="IImageDecoder.TryReadInfo"/> 가
    /// 픽셀을 펼치지 않고 차원을 꺼낸다.
    /// </summary>
    public static bool TryReadSize(string path, IDecoderRegistry decoders, out PageDimensions size)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(decoders);

        size = default;
        var header = new byte[HeaderBytes];
        int read;

        try
        {
            // A directory or a missing path returns false instead of throwing from OpenRead.
            if (Directory.Exists(path) || !File.Exists(path))
            {
                return false;
            }

            using var stream = File.OpenRead(path);
            // Files shorter than HeaderBytes are fine; only the bytes actually read are passed on.
            read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }

        if (read <= 0)
        {
            return false;
        }

        var buffer = new ReadOnlySpan<byte>(header, 0, read);
        // Resolve fills at most MaxCandidates entries, and count bounds the loop, so extra matches
        // are dropped.
        var candidates = new IImageDecoder[MaxCandidates];
        var count = decoders.Resolve(buffer, candidates);

        for (var index = 0; index < count; index++)
        {
            // The first candidate that yields a valid size wins; a candidate that recognises the
            // header but gives no size does not stop the search.
            if (candidates[index].TryReadInfo(buffer, out var info) && info.Size.IsValid)
            {
                size = info.Size;
                return true;
            }
        }

        return false;
    }
}
