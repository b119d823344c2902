/*
 * Opens a mapped image file, picks a decoder from its header bytes and serves pixel regions from a
 * pyramid of levels that the codec can decode at reduced scale. Open maps the file, resolves the
 * decoder and builds the levels with ScanLevels. It keeps band support only if the codec accepts
 * this data, and it disposes the mapping itself on any failure after mapping. ReadRegion decodes a
 * whole level when the request covers that level and the level fits one buffer; otherwise it falls
 * back to band decoding, which works only at level 0. Every read plans again against the mapped
 * span, so the mapping must stay open until Dispose.
 */
using XView.Abstractions;
using XView.Core.Sources;

namespace XView.Core.Raster;

/// <summary>
/// 매핑된 파일을 코덱 등록부가 헤더로 고른 <see cref="IImageDecoder"/>로 읽는 판독기.
/// 픽셀은 복사본 없이 매핑 위에서 디코딩한다.
///
/// 레벨은 같은 자료를 1/N로 계획해 코덱이 줄여 디코딩하는 만큼 세운다.
/// 1/1 레벨의 부분 영역은 코덱이 띠 디코딩을 지원할 때만 읽는다.
/// </summary>
public sealed class CodecRasterReader : IRasterReader, IDisposable, IProgressiveRasterReader
{
    /// <summary>
    /// 축소 레벨의 가로나 세로가 이보다 작아지면 더 쌓지 않는다.
    /// </summary>
    private const int MinLevelExtent = 128;

    /// <summary>
    /// 쌓을 레벨 수의 상한.
    /// </summary>
    private const int MaxLevels = 16;

    /// <summary>
    /// Owns the file mapping. Each read takes its span here, and Dispose releases it.
    /// </summary>
    private readonly MappedFileRegion _region;
    private readonly IImageDecoder _decoder;
    /// <summary>
    /// Null when the codec has no band decoding or SupportsBands rejected this file. TryReadBand
    /// then fails every partial read.
    /// </summary>
    private readonly IBandImageDecoder? _bands;

    /// <summary>
    /// Set by the first Dispose call. Any ReadRegion after that throws ObjectDisposedException.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Only Open calls this, and only after the levels turned out non-empty and the decoder was
    /// resolved.
    /// </summary>
    private CodecRasterReader(MappedFileRegion region, IImageDecoder decoder,
        IBandImageDecoder? bands, RasterPyramid levels)
    {
        _region = region;
        _decoder = decoder;
        _bands = bands;
        Levels = levels;
    }

    /// <inheritdoc />
    public PageDimensions FullSize => Levels.FullSize;

    /// <inheritdoc />
    public RasterPyramid Levels { get; }

    /// <inheritdoc />
    public RasterReadResult ReadRegion(int levelIndex, in RasterRegion region, IBufferPool pool,
        CancellationToken ct)
        => ReadRegion(levelIndex, in region, pool, null, ct);

    /// <inheritdoc />
    public RasterReadResult ReadRegion(int levelIndex, in RasterRegion region, IBufferPool pool,
        IRasterPreviewSink? preview, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // An unknown level index gives a failed result, not an exception.
        if (!Levels.TryGet(levelIndex, out RasterLevel level))
        {
            return RasterReadResult.Fail(RasterError.LevelOutOfRange,
                $"레벨 {levelIndex} 가 없다");
        }

        // Both conditions must hold. A request covering a level too big for one buffer still goes
        // to TryReadBand, which succeeds only at level 0 with band support.
        if (region.CoversWhole(level.Size) && level.FitsInOneBuffer)
        {
            return DecodeWholeLevel(in level, in region, pool, preview, ct);
        }

        return TryReadBand(in level, in region, pool, ct);
    }

    /// <summary>
    /// The explicit interface members forward to the public overloads, so both interfaces share one
    /// code path.
    /// </summary>
    RasterReadResult IRasterReader.ReadRegion(int levelIndex, in RasterRegion region, IBufferPool pool,
        CancellationToken ct)
        => ReadRegion(levelIndex, in region, pool, ct);

    RasterReadResult IProgressiveRasterReader.ReadRegion(int levelIndex, in RasterRegion region,
        IBufferPool pool, IRasterPreviewSink? preview, CancellationToken ct)
        => ReadRegion(levelIndex, in region, pool, preview, ct);

    public void Dispose()
    {
        // Repeated Dispose calls return here, so the mapping is released once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        ((IDisposable)_region).Dispose();
    }

    /// <summary>
    /// 파일을 매핑하고 헤더로 디코더를 고른 뒤, 코덱의 1/1 계획과 축소 계획으로 레벨을 센다.
    /// </summary>
    internal static RasterOpenResult Open(string path, long length, IDecoderRegistry decoders)
    {
        // A failed mapping, or a success that still yields no region, is reported by mapping the
        // SourceError through ToRasterError.
        if (!MappedFileRegion.TryOpen(path, length, out var region, out SourceError openError)
            || region is null)
        {
            return RasterOpenResult.Fail(ToRasterError(openError), $"매핑 실패 ({openError})");
        }

        ReadOnlySpan<byte> data = region.GetSpan();

        // Gives the registry at most ImageSignature.MaxLength header bytes, or fewer for a shorter
        // file, so the slice never runs past the data.
        IImageDecoder? decoder = decoders.Resolve(data.Slice(0, Math.Min(Codecs.ImageSignature.MaxLength, data.Length)));
        // No reader takes ownership on this path, so the mapping is disposed before returning.
        if (decoder is null)
        {
            ((IDisposable)region).Dispose();
            return RasterOpenResult.Fail(RasterError.UnsupportedLayout, "이 헤더를 아는 디코더가 없다");
        }

        RasterPyramid levels = ScanLevels(decoder, data);

        if (levels.IsEmpty)
        {
            ((IDisposable)region).Dispose();
            return RasterOpenResult.Fail(RasterError.Unreadable, "코덱이 크기를 답하지 못했다");
        }

        // Band support needs two things: the decoder implements IBandImageDecoder and it accepts
        // this particular data.
        IBandImageDecoder? bands = decoder as IBandImageDecoder;
        if (bands is not null && !bands.SupportsBands(data))
        {
            bands = null;
        }

        return RasterOpenResult.Ok(
            new CodecRasterReader(region, decoder, bands, levels));
    }

    /// <summary>
    /// 레벨마다 1/N를 계획해 보아 계획이 설 때까지 한 단씩 쌓는다. 코덱이 더 줄이지
    /// 못하거나 계획을 거부하면 그 앞 단이 마지막이다.
    /// </summary>
    private static RasterPyramid ScanLevels(IImageDecoder decoder, ReadOnlySpan<byte> data)
    {
        // A request of 0 by 0 asks for the native size, and the plan's OutputSize becomes level 0
        // and the pyramid's full size.
        var request = new DecodeRequest(0, 0);
        if (!decoder.TryPlan(data, ref request, out DecodePlan plan))
        {
            return RasterPyramid.Empty;
        }

        PageDimensions size = plan.OutputSize;
        if (!size.IsValid)
        {
            return RasterPyramid.Empty;
        }

        var levels = new List<RasterLevel>
        {
            new(0, size, 1, RasterLevelOrigin.CodecScale, 0, default)
        };

        PageDimensions finer = size;
        // The divisor doubles on each pass, and the list holds at most MaxLevels levels. For
        // example, at 1000 by 600 the requests are 500 by 300 and then 250 by 150. At divisor 8
        // the size is 125 by 75, which is below MinLevelExtent, so the loop stops.
        for (int divisor = 2; levels.Count < MaxLevels; divisor *= 2)
        {
            int width = CeilingDivide(size.Width, divisor);
            int height = CeilingDivide(size.Height, divisor);

            if (width < MinLevelExtent || height < MinLevelExtent)
            {
                break;
            }

            request = new DecodeRequest(width, height);
            if (!decoder.TryPlan(data, ref request, out DecodePlan overview))
            {
                break;
            }

            // The codec may plan a size other than the one requested. The level stores the size
            // the codec actually gives.
            PageDimensions coarse = overview.OutputSize;

            // 더 줄지 않으면 앞 단이 마지막이다.
            if (coarse.Width >= finer.Width || coarse.Height >= finer.Height)
            {
                break;
            }

            // A level's index is its position in the list. The divisor stored is the requested
            // one, not one worked out from the coarse size.
            levels.Add(new RasterLevel(levels.Count, coarse, divisor,
                RasterLevelOrigin.CodecScale, 0, default));
            finer = coarse;
        }

        return new RasterPyramid(size, levels);
    }

    /// <summary>
    /// 1/1 레벨의 영역을 띠 디코딩으로 읽는다.
    /// </summary>
    private RasterReadResult TryReadBand(in RasterLevel level, in RasterRegion region, IBufferPool pool,
        CancellationToken ct)
    {
        if (_bands is null)
        {
            return RasterReadResult.Fail(RasterError.PartialRegionUnsupported, "이 코덱은 띠로 읽지 못한다");
        }

        if (level.Index != 0)
        {
            return RasterReadResult.Fail(RasterError.PartialRegionUnsupported,
                $"띠 읽기는 1/1 레벨만 한다 (레벨 {level.Index})");
        }

        if (!region.IsWithin(level.Size))
        {
            return RasterReadResult.Fail(RasterError.LevelOutOfRange, $"{region} 가 {level.Size} 밖이다");
        }

        // Assumes 4 bytes per pixel. A 30000 by 20000 region needs 2.4 billion bytes, which is
        // more than int.MaxValue, so the read fails as TooLarge.
        long bytes = region.PixelCount * 4L;
        if (bytes > int.MaxValue)
        {
            return RasterReadResult.Fail(RasterError.TooLarge,
                $"{region} 는 {bytes:N0} 바이트라 버퍼 하나(2GiB)를 넘는다");
        }

        ReadOnlySpan<byte> data = _region.GetSpan();
        var request = new DecodeRequest(0, 0);
        // The full-size plan is built again on every read. It must still match the level 0 size
        // found in Open.
        if (!_decoder.TryPlan(data, ref request, out DecodePlan plan))
        {
            return RasterReadResult.Fail(RasterError.UnsupportedLayout, "코덱이 계획을 세우지 못했다");
        }

        if (plan.OutputSize != level.Size)
        {
            return RasterReadResult.Fail(RasterError.Unreadable,
                $"코덱이 {level.Size} 대신 {plan.OutputSize} 를 계획했다");
        }

        // The band coordinates are the region's own coordinates in level 0 pixels.
        var band = new BandRequest(region.X, region.Y, region.Width, region.Height);
        DecodeResult result = _bands.DecodeBand(data, ref plan, ref band, pool, ct);
        if (!result.IsSuccess || result.Buffer is null)
        {
            return RasterReadResult.Fail(ToRasterError(result.Error), result.Detail);
        }

        // One decode call counts as one block read.
        return RasterReadResult.Ok(result.Buffer, in level, in region, 1L, plan.IsOpaque);
    }

    /// <summary>
    /// 레벨 하나를 통째로 디코딩한다. 미리보기를 받을 곳이 있고 코덱이 점진 디코딩을
    /// 하면 미리보기를 레벨 결과로 감싸 넘긴다.
    /// </summary>
    private RasterReadResult DecodeWholeLevel(in RasterLevel level, in RasterRegion region, IBufferPool pool,
        IRasterPreviewSink? preview, CancellationToken ct)
    {
        ReadOnlySpan<byte> data = _region.GetSpan();
        // Level 0 asks for the native size. Other levels ask for the size the codec returned
        // during ScanLevels, and the check below rejects any drift.
        var request = new DecodeRequest(
            level.Index == 0 ? 0 : level.Size.Width,
            level.Index == 0 ? 0 : level.Size.Height);
        if (!_decoder.TryPlan(data, ref request, out DecodePlan plan))
        {
            return RasterReadResult.Fail(RasterError.UnsupportedLayout, "코덱이 계획을 세우지 못했다");
        }

        if (plan.OutputSize != level.Size)
        {
            return RasterReadResult.Fail(RasterError.Unreadable,
                $"코덱이 {level.Size} 대신 {plan.OutputSize} 를 계획했다");
        }

        DecodeResult result;
        // Progressive decoding needs both a preview sink and a progressive codec. In every other
        // case, a plain Decode runs and the sink receives nothing.
        if (preview is not null && _decoder is IProgressiveImageDecoder progressive)
        {
            result = progressive.DecodeProgressive(data, ref plan, pool,
                new LevelPreviewSink(preview, level, region, plan.IsOpaque), ct);
        }
        else
        {
            result = _decoder.Decode(data, ref plan, pool, ct);
        }

        if (!result.IsSuccess || result.Buffer is null)
        {
            return RasterReadResult.Fail(ToRasterError(result.Error), result.Detail);
        }

        return RasterReadResult.Ok(result.Buffer, in level, in region, 1L, plan.IsOpaque);
    }

    /// <summary>
    /// 매핑 실패를 판독 오류로 옮긴다.
    /// </summary>
    private static RasterError ToRasterError(SourceError error) => error switch
    {
        SourceError.TooLarge => RasterError.TooLarge,
        SourceError.NotFound => RasterError.NotFound,
        _ => RasterError.IoFailure,
    };

    /// <summary>
    /// 디코딩 실패를 판독 오류로 옮긴다.
    /// </summary>
    private static RasterError ToRasterError(DecodeError error) => error switch
    {
        DecodeError.Canceled => RasterError.Canceled,
        DecodeError.OutOfMemory => RasterError.OutOfMemory,
        DecodeError.TooLarge => RasterError.TooLarge,
        DecodeError.Unsupported => RasterError.UnsupportedLayout,
        _ => RasterError.Unreadable,
    };

    /// <summary>
    /// Rounds up, so an odd size keeps its last pixel. For example, 1001 divided by 2 gives 1000 /
    /// 2 + 1, which is 501.
    /// </summary>
    private static int CeilingDivide(int value, int divisor) => (value - 1) / divisor + 1;
}
