using SkiaSharp;
using XView.Abstractions;

namespace XView.Core.Codecs;

/// <summary>
/// Skia 코덱에 맞춰 디코딩 계획을 세운다: 축소 출력 크기, 배율, 방향, 취소 방식.
///
/// <para>
/// 출력 크기는 <c>SKCodec.GetScaledDimensions</c>가 돌려주는 값만 쓴다. 목표보다 작게 나오면
/// 배율을 올려 다시 묻고, 그래도 맞지 않으면 원본 크기로 디코딩한다.
/// </para>
/// </summary>
internal static class SkiaPlanBuilder
{
    /// <summary>
    /// The epsilon nudges the scale upward so that float rounding does not make the codec pick a
    /// size one step too small.
    /// </summary>
    private const float ScaleEpsilon = 0.00001f;
    /// <summary>
    /// The retry count is capped so that a codec whose sizes never reach the target cannot loop
    /// forever.
    /// </summary>
    private const int   ScaleRetryLimit = 8;

    public static bool TryBuild(
        SKCodec codec, ReadOnlySpan<byte> data, in DecodeRequest request, out DecodePlan plan)
    {
        plan = default;
        if (request.Format != PixelFormat.Bgra32Premul)
        {
            return false;
        }

        SKImageInfo info = codec.Info;
        PageDimensions source = new(info.Width, info.Height);
        if (!source.IsValid)
        {
            return false;
        }
        int frames = Math.Max(1, codec.FrameCount);
        // FrameIndex must be in the range 0 to frames-1. For a still image, frames is 1, so only 0
        // is accepted.
        if (request.FrameIndex < 0 || request.FrameIndex >= frames)
        {
            return false;
        }

        PageDimensions output = ChooseOutput(codec, source, request);
        if (!output.IsValid)
        {
            return false;
        }
        // 출력 바이트 상한을 넘으면 계획하지 않는다.
        if (request.MaxOutputBytes > 0 && output.ByteLength > request.MaxOutputBytes)
        {
            return false;
        }

        // 상한이 있으면 JPEG 계수 버퍼가 지나치게 큰 입력을 할당 전에 거른다.
        if (request.MaxOutputBytes > 0 && ExceedsSpeculativeCoefficientBudget(codec, data, source))
        {
            return false;
        }

        plan = new DecodePlan(
            source,
            output,
            ToScaleFactor(output.Width, source.Width),
            info.AlphaType is SKAlphaType.Opaque,
            ToOrientation(codec.EncodedOrigin),
            ChooseCancellation(codec, data),
            frames);
        return true;
    }

    private static PageDimensions ChooseOutput(SKCodec codec, PageDimensions source, in DecodeRequest request)
    {
        int targetWidth  = request.TargetWidth;
        int targetHeight = request.TargetHeight;
        if (targetWidth <= 0 || targetHeight <= 0)
        {
            return source; // 목표 크기가 없으면 원본 그대로
        }
        // 목표가 원본보다 작지 않으면 줄이지 않는다.
        if (!request.AllowUpscale
            ? targetWidth  >= source.Width || targetHeight >= source.Height
            : targetWidth  >= source.Width && targetHeight >= source.Height)
        {
            return source;
        }

        // 두 변 모두 목표 이상이 되는 배율을 구하고, 코덱이 그보다 작게 내면 배율을 올려 다시 묻는다.
        float scale = MathF.Max((float)targetWidth / source.Width, (float)targetHeight / source.Height);
        scale = MathF.Min(1f, scale * (1f + ScaleEpsilon) + ScaleEpsilon);
        SKSizeI scaled = codec.GetScaledDimensions(scale);
        for (int attempt = 0; attempt < ScaleRetryLimit; attempt++)
        {
            if (scaled.Width <= 0 || scaled.Height <= 0)
            {
                return source;
            }
            if (scaled.Width >= targetWidth && scaled.Height >= targetHeight)
            {
                break;
            }
            if (scale >= 1f)
            {
                return source;
            }
            // The new scale grows by the worst shortfall seen. For example, a 750-wide result
            // against an 800 target multiplies the scale by about 1.067.
            float ratio = MathF.Max((float)targetWidth / scaled.Width, (float)targetHeight / scaled.Height);
            scale = MathF.Min(1f, scale * ratio * (1f + ScaleEpsilon) + ScaleEpsilon);
            scaled = codec.GetScaledDimensions(scale);
        }

        if (scaled.Width < targetWidth || scaled.Height < targetHeight)
        {
            return source; // 목표를 채우는 축소 크기를 찾지 못했다
        }
        // The scaled size is used only if it shrinks both sides. Anything else decodes at source
        // size, which keeps ToScaleFactor consistent.
        if (scaled.Width < source.Width && scaled.Height < source.Height)
        {
            return new PageDimensions(scaled.Width, scaled.Height);
        }
        return source;
    }

    /// <summary>JPEG 계수 버퍼의 추정 크기가 2^28바이트를 넘는지 본다.</summary>
    private static bool ExceedsSpeculativeCoefficientBudget(SKCodec codec, ReadOnlySpan<byte> data,
        in PageDimensions source)
    {
        if (codec.EncodedFormat != SKEncodedImageFormat.Jpeg
            || !JpegFrameHeader.TryRead(data, out bool isProgressive, out int components))
        {
            return false;
        }
        // The limit is 268,435,456 bytes, which is 2^28 or 256 MiB.
        return JpegFrameHeader.CoefficientBytes(in source, isProgressive, components) > 268_435_456L;
    }

    /// <summary>인터레이스가 아닌 PNG만 입력 조각 단위로 디코딩해 중간 취소를 받는다.</summary>
    private static DecodeCancellation ChooseCancellation(SKCodec codec, ReadOnlySpan<byte> data)
    {
        // Interlaced PNGs are excluded from chunked decoding, so only non-interlaced PNGs are
        // decoded in chunks.
        if (codec.EncodedFormat != SKEncodedImageFormat.Png || ImageSignature.IsInterlacedPng(data))
        {
            return DecodeCancellation.None;
        }
        return DecodeCancellation.Scanline;
    }

    private static ImageOrientation ToOrientation(SKEncodedOrigin origin)
    {
        int value = (int)origin;
        return value is < 1 or > 8 ? ImageOrientation.Normal : (ImageOrientation)value;
    }

    private static ScaleFactor ToScaleFactor(int output, int source)
    {
        if (output == source || output <= 0 || source <= 0)
        {
            return ScaleFactor.One;
        }
        // The factor is reduced to lowest terms. For example, 1000/4000 has a gcd of 1000, which
        // gives 1/4. Only the widths are compared, so the factor can differ from the height ratio.
        int gcd = Gcd(output, source);
        return new ScaleFactor(output / gcd, source / gcd);
    }

    private static int Gcd(int a, int b)
    {
        while (b != 0)
        {
            int t = b;
            b = a % b;
            a = t;
        }
        return a;
    }
}
