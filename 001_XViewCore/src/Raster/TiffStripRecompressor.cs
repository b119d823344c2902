using BitMiracle.LibTiff.Classic;
using XView.Abstractions;
using XView.Core.Codecs;
using XView.Core.Geo;

namespace XView.Core.Raster;

/// <summary>
/// 스트립 TIFF 를 256 칸 타일 더미로 다시 굳힌다: <see cref="StripBandReader"/> 가 256줄 띠를 읽고,
/// <see cref="LevelCascade"/> 가 레벨마다 칸으로 짜며 반으로 줄여 내려보낸다. 1/1 레벨의 칸은 곧바로 첫 디렉터리에,
/// 축소 레벨의 칸은 <see cref="TileSpill"/> 에 두었다가 첫 디렉터리를 닫은 뒤 레벨 순서대로 적는다.
/// </summary>
public static class TiffStripRecompressor
{
    private const int TileSize = 256;

    static TiffStripRecompressor() => TiffQuietErrorHandler.Install();

    public static BakeResult Write(string source, string destination, int quality, in GeoReference geo,
        IProgress<RecompressProgress>? progress, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(source);
        ArgumentException.ThrowIfNullOrEmpty(destination);

        if (RecompressLevels.ReadSource(source, out RecompressShape shape, out RecompressRefusal refusal) != RecompressRoute.Strips)
        {
            return BakeResult.Fail(BakeError.Unsupported, $"다시 압축할 수 없는 스트립 파일이다 ({refusal})");
        }

        BakeResult result;
        try
        {
            result = WriteAll(source, destination, quality, in geo, in shape, progress, ct);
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

    /// <summary>
    /// 칸 하나를 1/1 레벨이면 곧바로 열린 디렉터리에 적고, 축소 레벨이면 쌓아 둔다.
    /// </summary>
    internal static bool Emit(Tiff tif, TileSpill spill, int level, int tileRow, byte[][] pieces)
    {
        for (int column = 0; column < pieces.Length; column++)
        {
            if (level > 0)
            {
                spill.Add(level, pieces[column]);
            }
            else if (tif.WriteRawTile(tif.ComputeTile(column * TileSize, tileRow * TileSize, 0, 0),
                pieces[column], pieces[column].Length) != pieces[column].Length)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// 쌓아 둔 축소 레벨을 레벨 순서대로 디렉터리 하나씩 적는다 — 1/1 디렉터리는 이미 닫혀 있어야 한다.
    /// 조각은 칸 줄 순서, 줄 안에서는 열 순서로 쌓였으므로 쌓인 차례가 곧 칸 번호다.
    /// </summary>
    internal static bool WriteSpilled(Tiff tif, IReadOnlyList<PageDimensions> levels, TileSpill spill,
        Action<PageDimensions> describe)
    {
        spill.Flush();
        for (int level = 1; level < levels.Count; level++)
        {
            describe(levels[level]);
            for (int index = 0; index < spill.Count(level); index++)
            {
                byte[] piece = spill.Read(level, index);
                if (tif.WriteRawTile(index, piece, piece.Length) != piece.Length)
                {
                    return false;
                }
            }

            if (!tif.WriteDirectory())
            {
                return false;
            }
        }

        return true;
    }

    private static BakeResult WriteAll(string source, string destination, int quality, in GeoReference geo,
        in RecompressShape shape, IProgress<RecompressProgress>? progress, CancellationToken ct)
    {
        IReadOnlyList<PageDimensions> levels = TilePyramidLadder.Build(shape.Width, shape.Height);
        int samples = shape.SamplesPerPixel;
        int outSamples = quality > 0 ? 3 : samples;
        byte[] tables = quality > 0 ? TileJpegEncoder.Tables(TileSize, quality, Photometric.YCBCR, 2) : [];
        if (quality > 0 && tables.Length == 0)
        {
            return BakeResult.Fail(BakeError.WriteFailed, "JPEG 표를 만들지 못했다");
        }

        long total = 0;
        foreach (PageDimensions level in levels)
        {
            total += (long)((level.Width - 1) / TileSize + 1) * ((level.Height - 1) / TileSize + 1);
        }

        using var reader = new StripBandReader(source, shape);
        if (!reader.IsOpen)
        {
            return BakeResult.Fail(BakeError.SourceUnreadable, source);
        }

        short alphaKind;
        using (Tiff? src = Tiff.Open(source, "r"))
        {
            alphaKind = src is null ? (short)ExtraSample.UNASSALPHA : TiffTileRecompressor.AlphaKind(src);
        }

        using Tiff? tif = TiffTileRecompressor.OpenDestination(destination, (long)shape.Width * shape.Height * samples);
        if (tif is null)
        {
            return BakeResult.Fail(BakeError.WriteFailed, destination);
        }

        void Describe(PageDimensions size, int subfileType) =>
            TiffTileRecompressor.DescribeLevel(tif, size, TileSize, subfileType, quality, outSamples, alphaKind, tables);

        Describe(levels[0], 0);
        GeoTiffTagWriter.Write(tif, in geo);

        using var spill = new TileSpill(destination, levels.Count);
        long done = 0;
        var cascade = new LevelCascade(levels, samples, new TileRowBaker(TileSize, quality, samples, outSamples, tables),
            (level, tileRow, pieces) =>
            {
                done += pieces.Length;
                progress?.Report(new RecompressProgress(done, total));
                return Emit(tif, spill, level, tileRow, pieces);
            });

        var band = new byte[(long)shape.Width * TileSize * samples];
        for (int top = 0; top < shape.Height; top += TileSize)
        {
            int rows = Math.Min(TileSize, shape.Height - top);
            if (!reader.TryRead(top, rows, band, ct))
            {
                return BakeResult.Fail(BakeError.SourceUnreadable, $"줄 {top} 부터 읽지 못했다");
            }

            if (!cascade.Feed(0, band, rows))
            {
                return BakeResult.Fail(BakeError.WriteFailed, $"줄 {top} 부터 굳히지 못했다");
            }
        }

        if (!cascade.Flush() || !tif.WriteDirectory()
            || !WriteSpilled(tif, levels, spill, size => Describe(size, (int)FileType.REDUCEDIMAGE)))
        {
            return BakeResult.Fail(BakeError.WriteFailed, destination);
        }

        return BakeResult.Ok(shape.Width, shape.Height);
    }
}
