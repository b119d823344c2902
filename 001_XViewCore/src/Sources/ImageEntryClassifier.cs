using System.Buffers;
using System.Runtime.InteropServices;
using XView.Abstractions;

namespace XView.Core.Sources;

/// <summary>
/// 묶음보기와 폴더보기가 같은 이미지 판정을 쓰도록 둔 판정표.
/// </summary>
public static class ImageEntryClassifier
{
    /// <summary>
    /// These are the extensions Match accepts; the longest one, "webp" or "tiff", fits within
    /// MaxExtensionLength.
    /// </summary>
    private static readonly string[] Extensions =
    [
        "png", "webp", "jpg", "jpeg", "jpe", "jfif", "gif", "bmp", "dib", "tif", "tiff", "avif", "heic", "heif", "jxl"
    ];

    private const int MaxExtensionLength = 5;

    /// <summary>
    /// 이미지로 받아들이는 확장자. 마침표 없이 소문자.
    /// </summary>
    public static ReadOnlySpan<string> ImageExtensions => Extensions;

    /// <summary>
    /// 이름만으로 서식을 판정한다. 확장자 길이를 먼저 거르므로 긴 항목 이름을 소문자 버퍼에 담지 않는다.
    /// </summary>
    public static ImageFormatHint HintFor(ReadOnlySpan<char> name)
    {
        var slash = name.LastIndexOf('/');
        var baseName = slash < 0 ? name : name[(slash + 1)..];
        var dot = baseName.LastIndexOf('.');
        // A leading dot (".png") or a trailing dot gives no extension; the dot == 0 case is also
        // filtered out separately by IsExcludedPath.
        if (dot <= 0 || dot == baseName.Length - 1)
        {
            return ImageFormatHint.Unknown;
        }

        var extension = baseName[(dot + 1)..];
        // Anything longer than 5 chars can't match, so it is rejected before the fixed stackalloc
        // buffer is used.
        if (extension.Length > MaxExtensionLength)
        {
            return ImageFormatHint.Unknown;
        }

        Span<char> lower = stackalloc char[MaxExtensionLength];
        // ToLowerInvariant returns -1 when the destination is too small; the length check above
        // makes that case unreachable here.
        var lowered = extension.ToLowerInvariant(lower);
        return lowered < 0 ? ImageFormatHint.Unknown : Match(lower[..lowered]);
    }

    /// <summary>
    /// 이름이 이미지 파일을 가리키는지 본다.
    /// </summary>
    public static bool IsImageName(ReadOnlySpan<char> name)
    {
        return HintFor(name) != ImageFormatHint.Unknown;
    }

    /// <summary>
    /// UTF-8 항목 이름만으로 서식을 판정한다. 문자열 변환 없이 페이지 해석 때 IsImageName 을 대신한다.
    /// </summary>
    public static ImageFormatHint HintForBytes(ReadOnlySpan<byte> nameBytes)
    {
        // 예전 서식 묶음보기는 Windows 구분자를 쓴다.
        var slash = nameBytes.LastIndexOfAny((byte)'/', (byte)'\\');
        var baseName = slash < 0 ? nameBytes : nameBytes[(slash + 1)..];
        var dot = baseName.LastIndexOf((byte)'.');
        // Unlike HintFor, a dot at position 0 is accepted here, so ".png" counts as an image by
        // bytes but not by chars.
        if (dot < 0 || dot == baseName.Length - 1)
        {
            return ImageFormatHint.Unknown;
        }

        var extension = baseName[(dot + 1)..];
        const int chars = MaxExtensionLength;
        if (extension.Length > chars)
        {
            return ImageFormatHint.Unknown;
        }

        Span<char> lower = stackalloc char[chars];
        for (var i = 0; i < extension.Length; i++)
        {
            var unit = extension[i];
            // Any non-ASCII byte is part of a multibyte UTF-8 sequence, which no known extension
            // contains, so it is rejected without decoding.
            if (unit >= 0x80)
            {
                return ImageFormatHint.Unknown;
            }

            lower[i] = char.ToLowerInvariant((char)unit);
        }

        return Match(lower[..extension.Length]);
    }

    /// <summary>
    /// UTF-8 항목 이름이 이미지 파일을 가리키는지 본다.
    /// </summary>
    public static bool IsImageNameBytes(ReadOnlySpan<byte> nameBytes)
    {
        return HintForBytes(nameBytes) != ImageFormatHint.Unknown;
    }

    /// <summary>
    /// 점으로 시작하는 항목과 맥이 붙인 `__MACOSX` 메타데이터 폴더.
    /// </summary>
    public static bool IsExcludedPath(ReadOnlySpan<char> name)
    {
        var rest = name;
        // `__MACOSX/...` 속 파일은 확장자만으로는 이미지로 보인다. 경로 속 폴더 어디서든 막는다.
        while (!rest.IsEmpty)
        {
            // Every segment is checked, including the file name, so ".DS_Store" and
            // "a/.hidden/x.png" are both excluded.
            var at = rest.IndexOf('/');
            var segment = at < 0 ? rest : rest[..at];
            if (segment.StartsWith('.') || segment.Equals("__MACOSX", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (at < 0)
            {
                return false;
            }

            rest = rest[(at + 1)..];
        }

        return false;
    }

    /// <summary>
    /// 경로 속 어디서든 이름이 `thumb`/`thumbs`/`thumbnail`/`thumbnails` 인 폴더. 축소본이 원본보다 먼저 페이지에 들어가는 묶음보기를 막는다.
    /// </summary>
    public static bool IsThumbnailPath(ReadOnlySpan<char> name)
    {
        var rest = name;
        while (true)
        {
            // Only folder segments before a '/' are checked; a file named "thumb.png" at any level
            // is not a thumbnail.
            var at = rest.IndexOf('/');
            if (at < 0)
            {
                return false;
            }

            var segment = rest[..at];
            if (segment.Equals("thumb", StringComparison.OrdinalIgnoreCase) ||
                segment.Equals("thumbs", StringComparison.OrdinalIgnoreCase) ||
                segment.Equals("thumbnail", StringComparison.OrdinalIgnoreCase) ||
                segment.Equals("thumbnails", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            rest = rest[(at + 1)..];
        }
    }

    private static ImageFormatHint Match(ReadOnlySpan<char> extension)
        => extension switch
        {
            "jpg" or "jpe" or "jpeg" or "jfif" => ImageFormatHint.Jpeg,
            "png" => ImageFormatHint.Png,
            "webp" => ImageFormatHint.WebP,
            "gif" => ImageFormatHint.Gif,
            "bmp" or "dib" => ImageFormatHint.Bmp,
            "tif" or "tiff" => ImageFormatHint.Tiff,
            "avif" => ImageFormatHint.Avif,
            "heic" or "heif" => ImageFormatHint.Heif,
            "jxl" => ImageFormatHint.Jxl,
            _ => ImageFormatHint.Unknown
        };
}
