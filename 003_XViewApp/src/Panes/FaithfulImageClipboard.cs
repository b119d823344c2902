using BitMiracle.LibTiff.Classic;
using SkiaSharp;
using XView.Abstractions;
using XView.Core.Codecs;

namespace XView.App.Panes;

/// <summary>
/// 파일 하나를 제 해상도 그대로 클립보드에 올릴 PNG 바이트로 만든다. 줄이거나 화면에 그린 모습을
/// 쓰지 않는다. PNG 는 파일 그대로, TIFF 는 LibTiff 로, 나머지는 Skia 로 읽는다.
/// </summary>
internal static class FaithfulImageClipboard
{
    /// <summary>Skia keeps a bitmap's bytes under 2 GiB; a larger image can't be copied whole.</summary>
    private const long MaxPixels = int.MaxValue / 4;

    public static FaithfulImageCopy Encode(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        try
        {
            Span<byte> header = stackalloc byte[16];
            using (var stream = File.OpenRead(path))
                header = header[..stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false)];

            ImageFormatHint format = ImageSignature.Identify(header);
            if (format == ImageFormatHint.Png) return FaithfulImageCopy.Of(File.ReadAllBytes(path));

            string? failure = null;
            using SKBitmap? bitmap = format == ImageFormatHint.Tiff ? ReadTiff(path, out failure) : SKBitmap.Decode(path);
            if (bitmap is null) return FaithfulImageCopy.Fail(failure ?? "이 파일의 그림을 읽지 못했습니다.");
            using SKData? png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            return png is null ? FaithfulImageCopy.Fail("PNG 로 만들지 못했습니다.") : FaithfulImageCopy.Of(png.ToArray());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return FaithfulImageCopy.Fail("파일을 읽지 못했습니다: " + ex.Message);
        }
    }

    /// <summary>The whole first image, top row first, as straight RGBA.</summary>
    private static SKBitmap? ReadTiff(string path, out string? failure)
    {
        failure = null;
        using Tiff? tiff = Tiff.Open(path, "r");
        if (tiff is null) return null;
        int width = tiff.GetField(TiffTag.IMAGEWIDTH)?[0].ToInt() ?? 0;
        int height = tiff.GetField(TiffTag.IMAGELENGTH)?[0].ToInt() ?? 0;
        if (width <= 0 || height <= 0) return null;
        if ((long)width * height > MaxPixels)
        {
            failure = $"{width:N0}×{height:N0} 은 원본 그대로 복사하기에 너무 큽니다.";
            return null;
        }

        // LibTiff packs each pixel as R, G, B, A from the low byte up: RGBA bytes in memory.
        var pixels = new int[width * height];
        if (!tiff.ReadRGBAImageOriented(width, height, pixels, Orientation.TOPLEFT)) return null;
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
        return bitmap;
    }
}

/// <summary>The PNG bytes, or why there are none.</summary>
internal readonly record struct FaithfulImageCopy(byte[]? Bytes, string? Failure)
{
    public bool IsSuccess => Bytes is not null;

    public static FaithfulImageCopy Of(byte[] bytes) => new(bytes, null);

    public static FaithfulImageCopy Fail(string failure) => new(null, failure);
}
