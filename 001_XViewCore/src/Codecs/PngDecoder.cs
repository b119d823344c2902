/*
 * Decodes a narrow set of PNGs (8-bit, non-interlaced gray, RGB or RGBA, without tRNS, acTL or
 * eXIf) into a pooled Bgra32Premul buffer. TryPlan and Decode both run TryAccept on the data, so
 * Decode rechecks the file rather than trusting the plan, and it also requires the plan's sizes to
 * match the file. Decode joins the IDAT data and inflates it with libdeflate into a rented scratch
 * array sized for the raw rows. It then hands that array to PngRowPass to fill the rented output
 * buffer. Files outside that set are refused by TryPlan so another decoder can take them.
 */
using System.Buffers;
using XView.Abstractions;
using XView.Core.Zip;

namespace XView.Core.Codecs;

/// PNG 를 빠른 길로 푼다: 덩이 훑기 → IDAT 압축 풀기(libdeflate) → 행 필터 → 픽셀 만들기.
/// 지원 못 하는 파일(인터레이스·16비트·부가 기능 있음)은 TryPlan 이 거절해서 바꿔치는 길이 선다.
public sealed class PngDecoder : IImageDecoder
{
    private static readonly DecoderCapabilities Caps = new(
        ScaleSupport.None,
        SupportsAnimation: false,
        DecodeCancellation.Scanline,
        AppliesOrientation: false);

    // 풀린 행 데이터(행 길이 × 높이)의 상한 256 MiB.
    private const long MaxScratchBytes = 256L * 1024 * 1024;

    public string Name => "PNG(libdeflate)";

    public DecoderCapabilities Capabilities => Caps;

    /// 실제로 풀음 — libdeflate 가 있고 파일 모양이 받는 형태일 때만.
    public bool CanDecode(ReadOnlySpan<byte> header)
    {
        // Only shape is checked here; tRNS, acTL and eXIf are refused later by TryAccept, so true
        // does not guarantee that TryPlan succeeds.
        return LibDeflateBackend.IsAvailable &&
               PngChunkReader.TryRead(header, out PngLayout layout) &&
               IsSupportedShape(layout);
    }

    public bool TryReadInfo(ReadOnlySpan<byte> data, out ImageInfo info)
    {
        info = default;
        // Unlike TryAccept, this does not need libdeflate and allows tRNS, which is reported as
        // alpha together with a real alpha channel.
        if (!PngChunkReader.TryRead(data, out PngLayout layout) ||
            !IsSupportedShape(layout) ||
            layout.HasAnimation ||
            layout.HasExif)
        {
            return false;
        }

        var size = new PageDimensions(layout.Width, layout.Height);
        if (!size.IsValid)
        {
            return false;
        }

        info = new ImageInfo(
            size,
            layout.HasAlphaChannel || layout.HasTransparency,
            ImageFormatHint.Png,
            ImageOrientation.Normal,
            1);
        return true;
    }

    public bool TryPlan(ReadOnlySpan<byte> data, in DecodeRequest request, out DecodePlan plan)
    {
        plan = default;
        // Only premultiplied BGRA output of the first frame is planned.
        if (request.Format != PixelFormat.Bgra32Premul || request.FrameIndex != 0)
        {
            return false;
        }

        if (!TryAccept(data, out PngLayout layout))
        {
            return false;
        }

        var size = new PageDimensions(layout.Width, layout.Height);
        // A MaxOutputBytes of zero or less means no limit.
        if (!size.IsValid || (request.MaxOutputBytes > 0 && size.ByteLength > request.MaxOutputBytes))
        {
            return false;
        }

        // 축약·영역은 모름 — 행 하나도 못 건너뛴다. 호출부가 풀크기로 간다.
        plan = new DecodePlan(
            size,
            size,
            ScaleFactor.One,
            !layout.HasAlphaChannel,
            ImageOrientation.Normal,
            DecodeCancellation.Scanline,
            1);
        return true;
    }

    public DecodeResult Decode(ReadOnlySpan<byte> data, in DecodePlan plan, IBufferPool pool, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(pool);
        // Cancellation is checked here, before any work starts.
        if (ct.IsCancellationRequested)
        {
            return DecodeResult.Fail(DecodeError.Canceled, "진입 전 취소");
        }

        // The layout is rebuilt from the data, since the plan carries only sizes.
        if (!TryAccept(data, out PngLayout layout))
        {
            return DecodeResult.Fail(DecodeError.Unsupported, "이 디코더가 다루는 PNG 이 아니다");
        }

        if (plan.SourceSize.Width != layout.Width ||
            plan.SourceSize.Height != layout.Height ||
            plan.OutputSize != plan.SourceSize)
        {
            // 축약·영역은 OutputSize == SourceSize 로만 넘어온다.
            return DecodeResult.Fail(DecodeError.Unsupported, "계획이 이 데이터의 것이 아니다");
        }

        // IDAT 전부를 잇고 압축을 푼다. 전부다 — 몇 줄이 필요하든 스트림의 머리말부터다.
        int rawLength = (int)layout.RawLength;
        // TryAccept capped row length × height at 256 MiB, which keeps the rented size in int
        // range. Scratch stays alive until RentAndFill has returned and goes back to the pool on
        // every path.
        byte[] scratch = ArrayPool<byte>.Shared.Rent(rawLength);
        try
        {
            // An inflate error is returned as a failure without renting an output buffer.
            DecodeError inflate = Inflate(data, layout, scratch.AsSpan(0, rawLength));
            return inflate != DecodeError.None
                ? DecodeResult.Fail(inflate, "IDAT 압축 해제 실패")
                : RentAndFill(scratch, layout, plan, pool);
        }
        finally
        {
            // ArrayPool may hand out a longer array; only the first rawLength bytes are ever
            // written or read.
            ArrayPool<byte>.Shared.Return(scratch);
        }
    }

    /// 풀 수 있는 모양인가: 8비트, 인터레이스 없음, 회색 · RGB · RGBA.
    private static bool IsSupportedShape(in PngLayout layout)
    {
        // Color types 0, 2 and 6 are gray, RGB and RGBA; palette (3) and gray-alpha (4) are
        // refused.
        return layout.BitDepth == 8 &&
               layout.Interlace == 0 &&
               layout.ColorType is 0 or 2 or 6;
    }

    private static bool TryAccept(ReadOnlySpan<byte> data, out PngLayout layout)
    {
        if (!LibDeflateBackend.IsAvailable ||
            !PngChunkReader.TryRead(data, out layout) ||
            !IsSupportedShape(layout))
        {
            // Every rejection resets layout to default so callers never see a partial result.
            layout = default;
            return false;
        }

        if (layout.HasTransparency || layout.HasAnimation || layout.HasExif)
        {
            layout = default;
            return false;
        }

        if (layout.FirstIdatOffset < 0 || layout.IdatTotalBytes <= 0)
        {
            layout = default;
            return false;
        }

        long row = layout.RowLength;
        // Dividing instead of multiplying avoids overflow: with a 4,097-byte row, the tallest
        // accepted image is 268,435,456 / 4,097 = 65,520 rows.
        if (row <= 1 || layout.Height > MaxScratchBytes / row)
        {
            layout = default;
            return false;
        }

        return true;
    }

    /// IDAT 가 하나면 그 자리에서, 여럿이면 이어 붙인 뒤에 푼다.
    private static DecodeError Inflate(ReadOnlySpan<byte> data, in PngLayout layout, Span<byte> destination)
    {
        if (layout.IdatTotalBytes > int.MaxValue)
        {
            return DecodeError.Unsupported;
        }

        int length = (int)layout.IdatTotalBytes;
        if (layout.IdatCount == 1)
        {
            // With one IDAT, the compressed stream is sliced in place; Walk only counted chunks
            // whose body fit in the data.
            return PngInflate.Full(data.Slice(layout.FirstIdatOffset, length), destination);
        }

        byte[] gathered = ArrayPool<byte>.Shared.Rent(length);
        try
        {
            // Gather returning zero means no IDAT bytes were found.
            int got = PngChunkReader.Gather(data, layout, gathered.AsSpan(0, length));
            return got == 0
                ? DecodeError.Corrupt
                : PngInflate.Full(gathered.AsSpan(0, got), destination);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(gathered);
        }
    }

    private static DecodeResult RentAndFill(
        byte[] scratch, in PngLayout layout, in DecodePlan plan, IBufferPool pool)
    {
        if (!pool.TryRent(plan.OutputSize.Width, plan.OutputSize.Height, PixelFormat.Bgra32Premul, out PixelBuffer? buffer) ||
            buffer is null)
        {
            return DecodeResult.Fail(DecodeError.OutOfMemory, "버퍼 대여 실패");
        }

        // Until PngRowPass succeeds, the buffer belongs to this method and is disposed on failure
        // or exception; afterwards the DecodeResult owns it.
        bool ownershipMoved = false;
        try
        {
            if (!PngRowPass.Run(scratch, layout, buffer))
            {
                return DecodeResult.Fail(DecodeError.Unsupported, "규격에 없는 행 필터");
            }

            ownershipMoved = true;
            return DecodeResult.Ok(buffer, in plan);
        }
        finally
        {
            if (!ownershipMoved)
            {
                buffer.Dispose();
            }
        }
    }
}
