using System.Buffers;
using SkiaSharp;
using XView.Abstractions;

namespace XView.Core.Codecs;

/// <summary>
/// Skia 스캔라인 디코딩으로 1:1 띠를 채운다. 한 번에 최대 <see cref="RowsPerCheck"/> 줄씩 읽고
/// 그 사이마다 취소를 본다.
/// </summary>
internal static class SkiaScanlineBands
{
    private const int RowsPerCheck = 64;

    /// <summary>위에서 아래로 스캔라인 디코딩을 시작할 수 있는 코덱인지 본다.</summary>
    public static bool Supports(SKCodec codec)
        => codec.ScanlineOrder == SKCodecScanlineOrder.TopDown
           && codec.StartScanlineDecode(InfoOf(codec.Info.Width, codec.Info.Height,
               codec.Info.AlphaType is SKAlphaType.Opaque)) == SKCodecResult.Success;

    /// <summary>띠 하나를 <paramref name="destination"/>(띠 크기)에 채운다.</summary>
    public static DecodeError Fill(SKCodec codec, DecodePlan plan, in BandRequest band, PixelBuffer destination,
        CancellationToken ct)
    {
        if (codec.StartScanlineDecode(InfoOf(plan)) != SKCodecResult.Success)
        {
            return DecodeError.Unsupported;
        }

        if (band.Top > 0 && !codec.SkipScanlines(band.Top))
        {
            return DecodeError.Truncated;
        }

        return ReadRows(codec, plan.SourceSize.Width, band.Left, band.Height, destination, ct);
    }

    /// <summary>
    /// 이미지 전체를 <paramref name="rows"/>줄 띠로 차례로 디코딩해 싱크에 넘긴다. 버퍼 하나를 모든
    /// 띠에 다시 쓴다. 싱크가 거절하면 멈추고 Canceled 를 돌려준다.
    /// </summary>
    public static DecodeError FillAll(SKCodec codec, DecodePlan plan, int rows, PixelBuffer buffer,
        IImageBandSink sink, CancellationToken ct)
    {
        if (codec.StartScanlineDecode(InfoOf(plan)) != SKCodecResult.Success)
        {
            return DecodeError.Unsupported;
        }

        int height = plan.SourceSize.Height;
        for (int top = 0; top < height; top += rows)
        {
            DecodeError error = ReadRows(codec, plan.SourceSize.Width, 0, Math.Min(rows, height - top), buffer, ct);
            if (error is not DecodeError.None)
            {
                return error;
            }

            if (!sink.Write(buffer, top))
            {
                return DecodeError.Canceled;
            }
        }

        return DecodeError.None;
    }

    private static SKImageInfo InfoOf(DecodePlan plan)
        => InfoOf(plan.SourceSize.Width, plan.SourceSize.Height, plan.IsOpaque);

    private static SKImageInfo InfoOf(int width, int height, bool opaque)
        => new(width, height, SKColorType.Bgra8888, opaque ? SKAlphaType.Opaque : SKAlphaType.Premul);

    /// <summary>
    /// 다음 <paramref name="count"/>줄을 읽어 <paramref name="left"/>열부터 대상 너비만큼 대상의 0행부터 옮긴다.
    /// 대상이 전체 너비면 대상에 바로 디코딩한다.
    /// </summary>
    private static unsafe DecodeError ReadRows(SKCodec codec, int width, int left, int count, PixelBuffer destination,
        CancellationToken ct)
    {
        bool direct = left == 0 && destination.Width == width;
        int stride = width * 4;
        int chunk = Math.Min(RowsPerCheck, count);
        byte[]? scratch = direct ? null : ArrayPool<byte>.Shared.Rent(stride * chunk);
        try
        {
            for (int done = 0; done < count; done += chunk)
            {
                if (ct.IsCancellationRequested)
                {
                    return DecodeError.Canceled;
                }

                int lines = Math.Min(chunk, count - done);
                int got;
                if (scratch is null)
                {
                    got = codec.GetScanlines((nint)(destination.UnsafePointer + (long)done * destination.Stride),
                        lines, destination.Stride);
                }
                else
                {
                    fixed (byte* rows = scratch)
                    {
                        got = codec.GetScanlines((nint)rows, lines, stride);
                    }

                    for (int row = 0; row < lines; row++)
                    {
                        scratch.AsSpan(row * stride + left * 4, destination.Stride).CopyTo(destination.RowSpan(done + row));
                    }
                }

                // Skia fills the lines it could not decode and reports fewer; the input ended early.
                if (got < lines)
                {
                    return DecodeError.Truncated;
                }
            }

            return DecodeError.None;
        }
        finally
        {
            if (scratch is not null)
            {
                ArrayPool<byte>.Shared.Return(scratch);
            }
        }
    }
}
