using SkiaSharp;
using XView.Abstractions;
using XView.Core.Codecs;
using XView.Core.Memory;
using XView.Core.Raster;

namespace XView.App.Panes;

/// <summary>
/// 래스터 파일 하나를 제 해상도 그대로 클립보드에 올릴 PNG 바이트로 만든다. 보기와 같은 래스터 판독기로
/// 0번 레벨 전체를 읽으므로, 줄이거나 화면에 그린 모습을 쓰지 않는다.
/// </summary>
internal static class FaithfulImageClipboard
{
    public static FaithfulImageCopy Encode(string path)
    {
        // A TIFF needs no codec; any other raster is read through Skia.
        var decoders = new DecoderRegistry();
        decoders.Register(new SkiaDecoder(), priority: 100);
        RasterOpenResult opened = RasterReaderFactory.Open(path, decoders);
        if (!opened.IsSuccess || opened.Reader is null)
            return new(null, $"이 파일의 그림을 읽지 못했습니다: {opened.Detail ?? opened.Error.ToString()}");

        using IRasterReader reader = opened.Reader;
        PageDimensions size = reader.FullSize;
        // The whole level has to sit in one buffer, which the pool and Skia cap at 2 GiB.
        if (RasterModeProbe.ExceedsPageBuffer(size))
            return new(null, $"{size.Width:N0}×{size.Height:N0} 은 원본 그대로 복사하기에 너무 큽니다.");

        using var pool = new BufferPool(BufferPool.MaxPooledBytes);
        RasterReadResult read = reader.ReadRegion(0, RasterRegion.Whole(size), pool, CancellationToken.None);
        if (!read.IsSuccess || read.Pixels is null)
            return new(null, $"이 파일의 그림을 읽지 못했습니다: {read.Detail ?? read.Error.ToString()}");

        using PixelBuffer pixels = read.Pixels;
        unsafe
        {
            using SKImage? image = SKImage.FromPixels(
                new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul),
                (nint)pixels.UnsafePointer, pixels.Stride);
            using SKData? png = image?.Encode(SKEncodedImageFormat.Png, 100);
            return png is null ? new(null, "PNG 로 만들지 못했습니다.") : new(png.ToArray(), null);
        }
    }
}

/// <summary>The PNG bytes, or why there are none.</summary>
internal readonly record struct FaithfulImageCopy(byte[]? Bytes, string? Failure)
{
    public bool IsSuccess => Bytes is not null;
}
