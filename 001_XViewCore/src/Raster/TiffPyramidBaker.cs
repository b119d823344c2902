using BitMiracle.LibTiff.Classic;
using XView.Abstractions;
using XView.Core.Codecs;
using XView.Core.Geo;

namespace XView.Core.Raster;

/// <summary>
/// 띠로 디코딩되는 그림을 타일 JPEG 더미 TIFF 로 굽는다. 코덱은 부른 쪽 스레드에서 256줄 띠를 내고
/// (<see cref="RelayBandSink"/>), <see cref="BandRelay"/> 건너편 스레드가 받아 1/1 띠는 <see cref="TileRowSink"/> 가
/// 첫 디렉터리에 바로 적고, 반으로 줄인 띠는 <see cref="LevelCascade"/> 가 축소 레벨로 짜 <see cref="TileSpill"/> 에 둔다.
/// 진행은 1/1 레벨에 적힌 줄 수로 알린다.
/// </summary>
public static class TiffPyramidBaker
{
    private const int TileSize = 256;

    /// <summary>구운 더미의 JPEG 품질 — 보기 위한 사본이라 원본과 눈으로 구별되지 않을 만큼만 둔다.</summary>
    private const int Quality = 90;

    private const int Subsampling = 2;

    static TiffPyramidBaker() => TiffQuietErrorHandler.Install();

    public static BakeResult Bake(ReadOnlySpan<byte> data, IBandImageDecoder decoder, in DecodePlan plan,
        in GeoReference geo, string destination, IBufferPool pool, IBakeProgress progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(decoder);
        ArgumentException.ThrowIfNullOrEmpty(destination);
        ArgumentNullException.ThrowIfNull(pool);

        IReadOnlyList<PageDimensions> levels = TilePyramidLadder.Build(plan.OutputSize.Width, plan.OutputSize.Height);
        if (levels.Count == 0)
        {
            return BakeResult.Fail(BakeError.Unsupported, $"크기가 없다 ({plan.OutputSize})");
        }

        byte[] tables = TileJpegEncoder.Tables(TileSize, Quality, Photometric.YCBCR, Subsampling);
        if (tables.Length == 0)
        {
            return BakeResult.Fail(BakeError.WriteFailed, "JPEG 표를 만들지 못했다");
        }

        BakeResult result;
        try
        {
            result = BakeLevels(data, decoder, in plan, in geo, destination, pool, progress, levels, tables, ct);
        }
        catch (OperationCanceledException)
        {
            result = BakeResult.Fail(BakeError.Canceled);
        }
        catch (IOException error)
        {
            result = BakeResult.Fail(BakeError.WriteFailed, error.Message);
        }
        catch (UnauthorizedAccessException error)
        {
            result = BakeResult.Fail(BakeError.WriteFailed, error.Message);
        }

        if (!result.IsSuccess)
        {
            TiffTileRecompressor.Discard(destination);
        }

        return result;
    }

    private static BakeResult BakeLevels(ReadOnlySpan<byte> data, IBandImageDecoder decoder, in DecodePlan plan,
        in GeoReference geo, string destination, IBufferPool pool, IBakeProgress progress,
        IReadOnlyList<PageDimensions> levels, byte[] tables, CancellationToken ct)
    {
        int width = levels[0].Width;
        int height = levels[0].Height;

        using Tiff? tif = TiffTileRecompressor.OpenDestination(destination, (long)width * height * 3);
        if (tif is null)
        {
            return BakeResult.Fail(BakeError.WriteFailed, destination);
        }

        void Describe(PageDimensions size, int subfileType) =>
            TiffTileRecompressor.DescribeLevel(tif, size, TileSize, subfileType, Quality, 3, 0, tables);

        Describe(levels[0], 0);
        GeoTiffTagWriter.Write(tif, in geo);

        using var spill = new TileSpill(destination, levels.Count);
        var rowSink = new TileRowSink(tif, width, height, Quality, Photometric.YCBCR, Subsampling, tables, progress);
        // The cascade starts at level 1: level 0 goes to the file through the row sink, and the
        // cascade's level k is the ladder's level k + 1.
        LevelCascade? cascade = levels.Count > 1
            ? new LevelCascade(levels.Skip(1).ToArray(), 4, new TileRowBaker(TileSize, Quality, 4, 3, tables),
                (level, tileRow, pieces) => TiffStripRecompressor.Emit(tif, spill, level + 1, tileRow, pieces))
            : null;
        byte[] half = cascade is null ? [] : new byte[levels[1].Width * (long)TileSize * 4];
        int filled = 0;
        string? failure = null;

        bool Consume(in BandSlot slot)
        {
            if (!rowSink.Consume(in slot))
            {
                failure = rowSink.Failure?.Message ?? rowSink.Refusal;
                return false;
            }

            if (cascade is null)
            {
                return true;
            }

            filled += BandHalver.Halve(slot.Pixels!, width, slot.Rows, 4, half, filled, levels[1].Width);
            // Two 256-row bands fill one 256-row band of level 1; the last band goes on as it is.
            if (filled < TileSize && slot.Top + slot.Rows < height)
            {
                return true;
            }

            int rows = filled;
            filled = 0;
            // The bands are BGRA, while the cascade's tile packer keeps the first three samples as
            // R, G, B.
            SwapRedBlue(half, levels[1].Width * rows);
            if (!cascade.Feed(0, half, rows))
            {
                failure = "축소 레벨을 굽지 못했다";
                return false;
            }

            return true;
        }

        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var relay = new BandRelay(width, TileSize);
        Task consumer = Task.Factory.StartNew(() =>
        {
            try
            {
                while (relay.TryTake(out BandSlot slot))
                {
                    bool kept = Consume(in slot);
                    relay.Recycle(in slot);
                    if (!kept)
                    {
                        break;
                    }
                }
            }
            catch (IOException error)
            {
                failure = error.Message;
            }

            // A consumer that stops early cancels the producer, which is otherwise blocked waiting
            // for a free band buffer.
            if (failure is not null)
            {
                stop.Cancel();
            }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

        DecodeError decoded;
        try
        {
            decoded = decoder.DecodeAllBands(data, in plan, TileSize, pool, new RelayBandSink(relay, height, stop.Token), stop.Token);
        }
        finally
        {
            relay.Complete();
            consumer.Wait(CancellationToken.None);
        }

        if (failure is not null)
        {
            return BakeResult.Fail(BakeError.WriteFailed, failure);
        }

        if (ct.IsCancellationRequested)
        {
            return BakeResult.Fail(BakeError.Canceled);
        }

        if (decoded != DecodeError.None)
        {
            return BakeResult.Fail(decoded switch
            {
                DecodeError.Canceled => BakeError.Canceled,
                DecodeError.OutOfMemory => BakeError.OutOfMemory,
                DecodeError.Unsupported => BakeError.Unsupported,
                _ => BakeError.SourceUnreadable,
            }, $"띠 디코딩 실패 ({decoded})");
        }

        if (!(cascade?.Flush() ?? true) || !tif.WriteDirectory()
            || !TiffStripRecompressor.WriteSpilled(tif, levels, spill, size => Describe(size, (int)FileType.REDUCEDIMAGE)))
        {
            return BakeResult.Fail(BakeError.WriteFailed, destination);
        }

        return BakeResult.Ok(width, height);
    }

    private static void SwapRedBlue(byte[] pixels, int count)
    {
        for (int at = 0; at < count * 4; at += 4)
        {
            (pixels[at], pixels[at + 2]) = (pixels[at + 2], pixels[at]);
        }
    }
}
