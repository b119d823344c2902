/*
 * Decodes JPEG, PNG, WebP and GIF with SkiaSharp into pooled Bgra32Premul buffers. A caller reads
 * the image info or builds a plan through SkiaPlanBuilder, then hands that plan to Decode,
 * DecodeProgressive, DecodeBand or DecodeAllBands. Each of these re-opens a codec over the pinned
 * input and rejects a plan whose source size differs from what the codec reports. Decode first
 * tries an incremental decode over a growing input window and falls back to a one-shot GetPixels.
 * DecodeProgressive can first publish a preview cut at the end of the first JPEG scan, and the
 * fill helpers dispose the rented buffer on every failed path.
 */
using SkiaSharp;
using XView.Abstractions;

namespace XView.Core.Codecs;

/// <summary>
/// Skia 코덱으로 JPEG·PNG·WebP·GIF를 디코딩한다. 원샷, 입력 조각 단위의 점진 디코딩,
/// 진행형 JPEG 미리보기, 띠 디코딩을 지원한다.
/// </summary>
public sealed class SkiaDecoder : IImageDecoder, IProgressiveImageDecoder, IBandImageDecoder
{
    /// <summary>
    /// The incremental path first exposes 64 KiB of input to the codec, and each time the codec
    /// reports incomplete input the window is asked to grow by another 16 KiB.
    /// </summary>
    private const int InitialWindowBytes = 64 * 1024;
    private const int WindowGrowthBytes = 16 * 1024;

    /// <summary>
    /// This pixel threshold goes to JpegPreviewPolicy.ShouldPreview together with the scan layout
    /// and input length, so small images can skip the extra preview decode.
    /// </summary>
    private readonly long _minPixelsForPreview;

    public SkiaDecoder() : this(JpegPreviewPolicy.MinPixelsForPreview) { }

    public SkiaDecoder(long minPixelsForPreview)
    {
        // A negative threshold throws at construction, so ShouldPreview never receives one.
        ArgumentOutOfRangeException.ThrowIfNegative(minPixelsForPreview);
        _minPixelsForPreview = minPixelsForPreview;
    }

    private static readonly DecoderCapabilities Caps = new(ScaleSupport.Discrete, true, DecodeCancellation.Scanline, false);
    public string                       Name         => "Skia";
    public DecoderCapabilities Capabilities => Caps;

    /// <summary>
    /// This checks only the signature bytes and opens no codec, so it can succeed for data that
    /// TryReadInfo later rejects.
    /// </summary>
    public bool CanDecode(ReadOnlySpan<byte> header) => IsSupported(ImageSignature.Identify(header));

    public bool TryReadInfo(ReadOnlySpan<byte> data, out ImageInfo info)
    {
        info = default;
        if (data.IsEmpty)
        {
            return false;
        }

        unsafe
        {
            // Pinning keeps the span's address fixed while the SKData and codec built on it are
            // alive, and both are disposed before the fixed block ends.
            fixed (byte* source = &data.GetPinnableReference())
            using (var native = SKData.Create((nint)source, data.Length))
            {
                using SKCodec? codec = CreateCodec(native, out _);
                if (codec is null)
                {
                    // Skia가 코덱을 만들지 못해도 WebP 캔버스 머리에서 크기를 읽어 본다.
                    return WebPCanvasHeader.TryRead(data, out info);
                }
                SKImageInfo size = codec.Info;
                PageDimensions sourceSize = new(size.Width, size.Height);
                // A zero or otherwise invalid size yields false with info left at default.
                if (!sourceSize.IsValid)
                {
                    return false;
                }
                // Any alpha type other than Opaque, including an unknown one, is reported as
                // having alpha.
                info = new ImageInfo(
                    sourceSize,
                    size.AlphaType is not SKAlphaType.Opaque,
                    ToHint(codec.EncodedFormat),
                    ToOrientation(codec.EncodedOrigin),
                    // 애니메이션이 아니면 0 이하가 올 수 있으므로 1로 올린다.
                    Math.Max(1, codec.FrameCount));
                return true;
            }
        }
    }

    public bool TryPlan(ReadOnlySpan<byte> data, in DecodeRequest request, out DecodePlan plan)
    {
        plan = default;
        if (data.IsEmpty)
        {
            return false;
        }
        unsafe
        {
            fixed (byte* source = &data.GetPinnableReference())
            using (var native = SKData.Create((nint)source, data.Length))
            {
                using SKCodec? codec = CreateCodec(native, out _);
                // The codec is disposed on return, so the plan carries only plain values and every
                // decode call must open its own codec again.
                return codec is not null && SkiaPlanBuilder.TryBuild(codec, data, request, out plan);
            }
        }
    }

    public DecodeResult Decode(ReadOnlySpan<byte> data, in DecodePlan plan, IBufferPool pool, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(pool);
        // Cancellation is checked before input validity, so a canceled call on empty data reports
        // Canceled and not Corrupt.
        if (ct.IsCancellationRequested)
        {
            return DecodeResult.Fail(DecodeError.Canceled, "진입 전 취소");
        }
        if (data.IsEmpty)
        {
            return DecodeResult.Fail(DecodeError.Corrupt, "빈 입력");
        }
        // Both sizes are checked because a default plan has invalid dimensions, and decoding with
        // it would rent a zero-sized buffer.
        if (!plan.OutputSize.IsValid || !plan.SourceSize.IsValid)
        {
            return DecodeResult.Fail(DecodeError.Unsupported, "계획 크기가 유효하지 않다");
        }

        unsafe
        {
            fixed (byte* source = &data.GetPinnableReference())
            {
                // The windowed path only pays off when the token can actually fire, and
                // SkiaPlanBuilder asks for Scanline only for non-interlaced PNG.
                if (plan.Cancellation is DecodeCancellation.Scanline && ct.CanBeCanceled)
                {
                    DecodeResult? chunked = TryDecodeChunked(source, data.Length, plan, pool, ct);
                    // A null result means the codec could not open over the partial window or
                    // refused to start an incremental decode, so the whole input is decoded in one
                    // shot.
                    if (chunked is not null)
                    {
                        return chunked.Value;
                    }
                }
                return DecodeOneShot(source, data.Length, plan, pool, ct);
            }
        }
    }

    public DecodeResult DecodeProgressive(ReadOnlySpan<byte> data, in DecodePlan plan, IBufferPool pool,
        IDecodePreviewSink? sink, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(pool);
        // Without a sink there is nowhere to send a preview, and an already canceled token makes
        // Decode report Canceled at once.
        if (sink is null || ct.IsCancellationRequested)
        {
            return Decode(data, plan, pool, ct);
        }
        unsafe
        {
            fixed (byte* source = &data.GetPinnableReference())
            {
                // The product is taken in long because a 50000 by 50000 image gives 2,500,000,000
                // pixels, which overflows int.
                long pixelCount = plan.SourceSize.Width * (long)plan.SourceSize.Height;
                JpegScanLayout layout = JpegScanReader.Read(data);
                if (!JpegPreviewPolicy.ShouldPreview(layout, data.Length, pixelCount, _minPixelsForPreview))
                {
                    return Decode(data, plan, pool, ct);
                }
                // The preview is published before the full decode starts, and the full decode then
                // reads the entire input again from the start.
                PublishPreview(source, layout.FirstScanEnd, plan, pool, sink);
            }
            // This is the only cancellation check between the preview and the full decode, since
            // the preview itself ignores the token.
            return ct.IsCancellationRequested
                ? DecodeResult.Fail(DecodeError.Canceled, "미리보기 뒤 취소")
                : Decode(data, plan, pool, ct);
        }
    }

    private static unsafe void PublishPreview(byte* source, int cut, DecodePlan plan, IBufferPool pool,
        IDecodePreviewSink sink)
    {
        // 첫 스캔 끝에서 자른 입력으로 코덱을 연다.
        using SKCodec? codec = CreateCodec(new TruncatedJpegStream(source, cut), out _);
        // The cut input must still report the planned source size, otherwise the preview would not
        // fit the buffer the plan describes.
        if (codec is null || !MatchesPlan(codec, plan))
        {
            return;
        }
        // CancellationToken.None is passed, so the preview always runs to completion or failure.
        // Cancellation is checked by the caller once the preview is done. The input is cut on
        // purpose, so incomplete input still yields a usable preview.
        DecodeResult? rented = RentAndFill(pool, plan, codec, null, CancellationToken.None, acceptIncompleteInput: true);
        // A failed preview is dropped without a report, and the full decode still runs afterward.
        if (rented is not { IsSuccess: true, Buffer: not null })
        {
            rented?.Buffer?.Dispose();
            return;
        }
        // The buffer goes to the sink, and the DecodePreview values are passed as written.
        sink.Publish(rented.Value.Buffer!, new DecodePreview(1, 2));
    }

    private static unsafe DecodeResult DecodeOneShot(byte* source, int length, DecodePlan plan, IBufferPool pool,
        CancellationToken ct)
    {
        using var native = SKData.Create((nint)source, length);
        using SKCodec? codec = CreateCodec(native, out SKCodecResult result);
        if (codec is null)
        {
            return DecodeResult.Fail(ToError(result), "코덱 생성 실패");
        }
        if (!MatchesPlan(codec, plan))
        {
            return DecodeResult.Fail(DecodeError.Unsupported, "계획과 원본 크기가 다르다");
        }
        return RentAndFill(pool, plan, codec, null, ct) ?? DecodeResult.Fail(DecodeError.NativeFailure, "원샷 디코딩을 시작할 수 없다");
    }

    /// <summary>입력 창을 작게 열고 코덱이 더 요구할 때마다 넓혀 가며 디코딩한다.</summary>
    /// <returns><c>null</c>이면 호출자가 원샷으로 이어 간다.</returns>
    private static unsafe DecodeResult? TryDecodeChunked(byte* source, int length, DecodePlan plan, IBufferPool pool,
        CancellationToken ct)
    {
        // The codec sees only the bytes inside this window, which is what lets the decode loop
        // check cancellation between chunks of input.
        var window = new GrowingWindowStream(source, length, InitialWindowBytes);
        using SKCodec? codec = CreateCodec(window, out _);
        // A null from this method sends the caller to the one-shot path, while a size mismatch is
        // a definite failure that does not fall back.
        return codec is null
            ? null
            : MatchesPlan(codec, plan)
                ? RentAndFill(pool, plan, codec, window, ct)
                : DecodeResult.Fail(DecodeError.Unsupported, "계획과 원본 크기가 다르다");
    }

    /// <param name="window"><c>null</c>이면 원샷, 아니면 점진.</param>
    /// <param name="acceptIncompleteInput">The preview's cut input decodes as far as it goes and counts as a success.</param>
    private static unsafe DecodeResult? RentAndFill(IBufferPool pool, DecodePlan plan, SKCodec codec,
        GrowingWindowStream? window, CancellationToken ct, bool acceptIncompleteInput = false)
    {
        // The buffer always has the plan's output size in Bgra32Premul, so any scaling comes from
        // the destination info differing from the codec's native size.
        if (!pool.TryRent(plan.OutputSize.Width, plan.OutputSize.Height, PixelFormat.Bgra32Premul, out PixelBuffer? rented)
            || rented is null)
        {
            return DecodeResult.Fail(DecodeError.OutOfMemory, "버퍼 대여 실패");
        }
        // An opaque plan decodes as Opaque and skips premultiplication, while anything else is
        // premultiplied to match the rented pixel format.
        var info = new SKImageInfo(plan.OutputSize.Width, plan.OutputSize.Height, SKColorType.Bgra8888,
            plan.IsOpaque ? SKAlphaType.Opaque : SKAlphaType.Premul);
        // The codec writes straight into the rented memory row by row at the buffer's own stride,
        // which may be wider than width times four.
        var destination = (nint)rented.UnsafePointer;
        bool ok = false;
        try
        {
            SKCodecResult result;
            bool canceled = false;
            if (window is null)
            {
                result = codec.GetPixels(info, destination, rented.Stride, SKCodecOptions.Default);
            }
            else
            {
                result = codec.StartIncrementalDecode(info, destination, rented.Stride);
                if (result is not SKCodecResult.Success)
                {
                    // Returning null here still runs the finally block, so the buffer is disposed
                    // before the caller retries in one shot.
                    return null;
                }
                result = RunIncremental(codec, window, ct, out canceled);
            }
            // Cancellation is checked before the result because a canceled loop returns
            // IncompleteInput, which would otherwise be reported as Corrupt.
            if (canceled)
            {
                return DecodeResult.Fail(DecodeError.Canceled, "디코딩 중 취소");
            }
            // Only the preview path treats IncompleteInput as success, because its input was
            // deliberately cut at the end of the first scan.
            if (result is not SKCodecResult.Success
                && !(acceptIncompleteInput && result is SKCodecResult.IncompleteInput))
            {
                return DecodeResult.Fail(ToError(result), "픽셀 디코딩 실패");
            }
            // Setting the flag before returning keeps the finally block from disposing a buffer
            // that the successful result now holds.
            ok = true;
            return DecodeResult.Ok(rented, plan);
        }
        finally
        {
            if (!ok)
            {
                rented.Dispose();
            }
        }
    }

    /// <summary>
    /// Each round decodes as far as the current window allows; for example, stopping at 64 KiB with
    /// the token clear grows the window to 80 KiB and calls IncrementalDecode again.
    /// </summary>
    private static SKCodecResult RunIncremental(SKCodec codec, GrowingWindowStream window, CancellationToken ct,
        out bool canceled)
    {
        canceled = false;
        while (true)
        {
            SKCodecResult result = codec.IncrementalDecode();
            if (result is not SKCodecResult.IncompleteInput)
            {
                return result;
            }
            if (ct.IsCancellationRequested)
            {
                canceled = true;
                return result;
            }
            // 창이 입력 끝에 닿았는데도 코덱이 더 요구하면 입력이 잘린 것이다.
            if (!window.TryGrow(WindowGrowthBytes))
            {
                // This result later maps to Corrupt through ToError, because the full input ended
                // before the codec had enough data.
                return SKCodecResult.IncompleteInput;
            }
        }
    }

    /// <summary>
    /// Comparing the codec's native size with the plan's source size catches a plan built for
    /// different data of another size.
    /// </summary>
    private static bool MatchesPlan(SKCodec codec, DecodePlan plan)
        => codec.Info.Width == plan.SourceSize.Width && codec.Info.Height == plan.SourceSize.Height;

    /// <summary>JPEG·PNG·WebP·GIF만 이 디코더가 맡는다.</summary>
    private static bool IsSupported(ImageFormatHint hint)
        => hint is ImageFormatHint.Jpeg or ImageFormatHint.Png or ImageFormatHint.WebP or ImageFormatHint.Gif;

    private static ImageFormatHint ToHint(SKEncodedImageFormat format) => format switch
    {
        SKEncodedImageFormat.Jpeg   => ImageFormatHint.Jpeg,
        SKEncodedImageFormat.Png    => ImageFormatHint.Png,
        SKEncodedImageFormat.Webp   => ImageFormatHint.WebP,
        SKEncodedImageFormat.Gif    => ImageFormatHint.Gif,
        SKEncodedImageFormat.Bmp    => ImageFormatHint.Bmp,
        SKEncodedImageFormat.Heif   => ImageFormatHint.Heif,
        SKEncodedImageFormat.Avif   => ImageFormatHint.Avif,
        SKEncodedImageFormat.Jpegxl => ImageFormatHint.Jxl,
        _                           => ImageFormatHint.Unknown,
    };

    /// <summary>EXIF 방향 값(1..8)을 옮긴다. 범위 밖이면 기본 방향이다.</summary>
    private static ImageOrientation ToOrientation(SKEncodedOrigin origin)
    {
        // Skia origin 6 maps straight to orientation value 6, while 0 or any value above 8 becomes
        // Normal.
        int value = (int)origin;
        return value is < 1 or > 8 ? ImageOrientation.Normal : (ImageOrientation)value;
    }

    /// <summary>
    /// Input that ends early counts as Corrupt, known rejections of input or parameters count as
    /// Unsupported, and every other code counts as NativeFailure.
    /// </summary>
    private static DecodeError ToError(SKCodecResult result) => result switch
    {
        SKCodecResult.IncompleteInput => DecodeError.Corrupt,
        SKCodecResult.ErrorInInput or SKCodecResult.CouldNotRewind => DecodeError.Unsupported,
        SKCodecResult.InvalidConversion or SKCodecResult.InvalidScale or SKCodecResult.InvalidParameters
            or SKCodecResult.InvalidInput or SKCodecResult.Unimplemented => DecodeError.Unsupported,
        _                                   => DecodeError.NativeFailure,
    };

    /// <summary>화소를 풀지 않고 코덱 하나만 열어 띠 디코딩이 가능한지 본다.</summary>
    public unsafe bool SupportsBands(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
        {
            return false;
        }
        // Only one codec is opened here, and no pixels are decoded.
        fixed (byte* source = &data.GetPinnableReference())
        using (var native = SKData.Create((nint)source, data.Length))
        {
            using SKCodec? codec = CreateCodec(native, out _);
            // JPEG는 순차 스캔일 때만 띠로 읽는다.
            return codec is not null
                && SkiaScanlineBands.Supports(codec)
                && (codec.EncodedFormat != SKEncodedImageFormat.Jpeg || JpegProfile.Read(data) == JpegScanMode.Sequential);
        }
    }

    public unsafe DecodeResult DecodeBand(ReadOnlySpan<byte> data, in DecodePlan plan, in BandRequest band,
        IBufferPool pool, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(pool);
        if (ct.IsCancellationRequested) return DecodeResult.Fail(DecodeError.Canceled, "진입 전 취소");
        if (data.IsEmpty)              return DecodeResult.Fail(DecodeError.Corrupt, "빈 입력");
        // Bands are read only at full size, so any scaled plan is refused even when it is
        // otherwise valid.
        if (!plan.OutputSize.IsValid || plan.OutputSize != plan.SourceSize)
        {
            return DecodeResult.Fail(DecodeError.Unsupported, "띠 읽기는 1/1 계획만 받는다");
        }
        // The band has to lie inside the output size, so SkiaScanlineBands.Fill never gets a
        // rectangle that extends past the image.
        if (!band.IsWithin(plan.OutputSize))
        {
            return DecodeResult.Fail(DecodeError.Unsupported, $"띠 {band} 가 {plan.OutputSize} 밖이다");
        }

        fixed (byte* source = &data.GetPinnableReference())
        using (var native = SKData.Create((nint)source, data.Length))
        {
            using SKCodec? codec = CreateCodec(native, out SKCodecResult created);
            if (codec is null)
            {
                return DecodeResult.Fail(ToError(created), "코덱 생성 실패");
            }
            if (!MatchesPlan(codec, plan))
            {
                return DecodeResult.Fail(DecodeError.Unsupported, "계획이 이 데이터의 것이 아니다");
            }
            return RentAndFillBand(pool, plan, band, codec, ct);
        }
    }

    public unsafe DecodeError DecodeAllBands(ReadOnlySpan<byte> data, in DecodePlan plan, int rowsPerBand,
        IBufferPool pool, IImageBandSink sink, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(sink);
        // Zero or negative band heights throw, since FillAll would otherwise get a band height it
        // cannot advance with.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rowsPerBand);
        if (ct.IsCancellationRequested) return DecodeError.Canceled;
        if (data.IsEmpty)               return DecodeError.Corrupt;
        if (!plan.OutputSize.IsValid || plan.OutputSize != plan.SourceSize)
        {
            return DecodeError.Unsupported;
        }

        fixed (byte* source = &data.GetPinnableReference())
        using (var native = SKData.Create((nint)source, data.Length))
        {
            using SKCodec? codec = CreateCodec(native, out SKCodecResult created);
            if (codec is null)
            {
                return ToError(created);
            }
            if (!MatchesPlan(codec, plan) || !SkiaScanlineBands.Supports(codec))
            {
                return DecodeError.Unsupported;
            }

            // Bands never get taller than the image; with 256 rows per band and a 100-row image,
            // the buffer has 100 rows.
            int rows = Math.Min(rowsPerBand, plan.OutputSize.Height);
            if (!pool.TryRent(plan.OutputSize.Width, rows, PixelFormat.Bgra32Premul, out PixelBuffer? rented)
                || rented is null)
            {
                return DecodeError.OutOfMemory;
            }
            // The single band-height buffer is passed to FillAll and is disposed when FillAll
            // returns, whatever the outcome.
            using (rented)
            {
                return SkiaScanlineBands.FillAll(codec, plan, rows, rented, sink, ct);
            }
        }
    }

    private static DecodeResult RentAndFillBand(IBufferPool pool, DecodePlan plan, in BandRequest band,
        SKCodec codec, CancellationToken ct)
    {
        // The buffer has the band's size, not the whole image's, so memory grows with the band and
        // not the page.
        if (!pool.TryRent(band.Width, band.Height, PixelFormat.Bgra32Premul, out PixelBuffer? rented) || rented is null)
        {
            return DecodeResult.Fail(DecodeError.OutOfMemory, "띠 버퍼 대여 실패");
        }
        bool ok = false;
        try
        {
            DecodeError error = SkiaScanlineBands.Fill(codec, plan, band, rented, ct);
            if (error is not DecodeError.None)
            {
                return DecodeResult.Fail(error, $"띠 {band} 디코딩 실패");
            }
            ok = true;
            // 버퍼는 띠 크기이므로 계획의 출력 크기도 띠에 맞춘다.
            return DecodeResult.Ok(rented, plan with { OutputSize = new PageDimensions(band.Width, band.Height) });
        }
        finally
        {
            if (!ok)
            {
                rented.Dispose();
            }
        }
    }

    /// <summary>
    /// The memory stream is disposed once SKCodec.Create returns, so every caller gets a codec or
    /// null along with Skia's result code.
    /// </summary>
    private static SKCodec? CreateCodec(SKData encoded, out SKCodecResult result)
    {
        using var stream = new SKMemoryStream(encoded);
        return SKCodec.Create(stream, out result);
    }

    private static SKCodec? CreateCodec(Stream source, out SKCodecResult result)
    {
        // Passing true makes the managed stream dispose the wrapped .NET stream along with itself.
        using var managed = new SKManagedStream(source, true);
        return SKCodec.Create(managed, out result);
    }
}
