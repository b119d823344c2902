/*
 * Estimates how large a TIFF would become after recompression at each quality step by measuring a
 * sample of its real tiles, without rewriting the file. Estimate picks a route from the first
 * directory and sends strip images to the strip estimator. For tiled images it reads every
 * directory's shape and raw tile sizes, then ranks the tiles of directories 0 and 1 by raw size
 * and samples them. Each sampled tile is recompressed in parallel on per-worker TIFF handles, and
 * RecompressLevelSample turns those measurements into ratio-based totals with 95% bands.
 * Directories from the third on are scaled by the directory-1 ratio, and the median base tile
 * supplies the top-left preview crops.
 */
using System.Collections.Concurrent;
using BitMiracle.LibTiff.Classic;
using XView.Core.Codecs;

namespace XView.Core.Raster;

/// <summary>
/// 재압축 추정기다. 타일 경로는 첫 두 디렉터리에서 표본 타일을 재압축해 보고,
/// 나머지 디렉터리는 두 번째 디렉터리의 비율로 환산한다. 스트립 경로는 스트립 추정기에 맡긴다.
/// </summary>
public static class RecompressEstimator
{
    /// <summary>
    /// Caps the side of the square preview crop; tiles narrower than this shrink the crop to the
    /// tile width.
    /// </summary>
    internal const int MaxCropExtent = 256;

    /// <summary>
    /// Runs TiffQuietErrorHandler.Install once, before any method of this class opens a file.
    /// </summary>
    static RecompressEstimator() => TiffQuietErrorHandler.Install();

    public static RecompressPreview Estimate(string path, double phase, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        RecompressRoute route = RecompressLevels.ReadSource(path, out RecompressShape shape, out RecompressRefusal refusal);
        // The default arm maps a None refusal to Unreadable, because RecompressPreview.Refused
        // throws on None.
        return route switch
        {
            RecompressRoute.Tiles => EstimateTiles(path, phase, ct),
            RecompressRoute.Strips => RecompressStripEstimator.Estimate(path, in shape, phase, ct),
            _ => RecompressPreview.Refused(refusal == RecompressRefusal.None ? RecompressRefusal.Unreadable : refusal),
        };
    }

    private static RecompressPreview EstimateTiles(string path, double phase, CancellationToken ct)
    {
        // The directories are read again here to collect every shape; a single directory failing
        // the tile checks refuses the whole file.
        RecompressRefusal refusal = RecompressLevels.Read(path, out IReadOnlyList<RecompressShape> shapes);
        if (refusal != RecompressRefusal.None)
        {
            return RecompressPreview.Refused(refusal);
        }
        // Raw compressed tile sizes per directory serve as the auxiliary variable for the ratio
        // estimate; an empty result means some directory could not be selected.
        long[][] blockBytes = ReadAllBlockBytes(path, shapes);
        if (shapes.Count == 0 || blockBytes.Length == 0)
        {
            return RecompressPreview.Refused(RecompressRefusal.Unreadable);
        }
        ct.ThrowIfCancellationRequested();
        // Directory 0 is sampled with up to 96 tiles and directory 1 with up to 32; a
        // single-directory file uses the empty sample, whose projection and ratio are zero.
        RecompressLevelSample basePart = Measure(path, shapes[0], blockBytes[0], 0, RecompressSample.BaseCount, phase, ct);
        RecompressLevelSample overviewPart = shapes.Count > 1
            ? Measure(path, shapes[1], blockBytes[1], 1, RecompressSample.OverviewCount, phase, ct)
            : RecompressLevelSample.Empty;
        return Combine(path, shapes, blockBytes, basePart, overviewPart, ct);
    }

    private static long[][] ReadAllBlockBytes(string path, IReadOnlyList<RecompressShape> shapes)
    {
        if (shapes.Count == 0)
        {
            return Array.Empty<long[]>();
        }
        using Tiff? tif = Tiff.Open(path, "r");
        if (tif is null)
        {
            return Array.Empty<long[]>();
        }
        var result = new long[shapes.Count][];
        for (int i = 0; i < shapes.Count; i++)
        {
            // One handle walks the directories by index; if any index cannot be selected the whole
            // array is dropped, so the caller never sees a partial set.
            if (!tif.SetDirectory((short)i))
            {
                return Array.Empty<long[]>();
            }
            // The tile count from the shape is clamped to the number of tiles the selected
            // directory reports.
            result[i] = RecompressLevels.ReadBlockBytes(tif, shapes[i].TileCount);
        }
        return result;
    }

    private static RecompressLevelSample Measure(string path, RecompressShape shape, long[] aux,
        int directory, int want, double phase, CancellationToken ct)
    {
        // Chosen indices come back in ascending raw size, and that order is kept below because the
        // median and the paired variance depend on it.
        int[] chosen = RecompressSample.Choose(aux, want, phase);
        if (chosen.Length == 0)
        {
            return RecompressLevelSample.Empty;
        }
        var rows = new ConcurrentDictionary<int, TileMeasurement>();
        // Each worker opens its own TIFF handle in the local-init delegate and disposes it in the
        // local-finally delegate, so no handle is shared across threads; a cancelled token makes
        // ForEach throw OperationCanceledException.
        Parallel.ForEach(chosen,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount), CancellationToken = ct },
            () => new SampleWorker(path, directory, shape),
            (index, _, worker) =>
            {
                // A tile that fails to decode or measure returns null and simply drops out of the
                // sample.
                TileMeasurement? row = worker.Measure(index, false);
                if (row is not null)
                {
                    rows[index] = row;
                }
                return worker;
            },
            worker => worker.Dispose());
        // Filtering the chosen array rather than taking the dictionary's keys restores the size
        // order that concurrent inserts do not keep.
        int[] ordered = chosen.Where(rows.ContainsKey).ToArray();
        return new RecompressLevelSample(aux, ordered, rows, false);
    }

    private static RecompressPreview Combine(string path, IReadOnlyList<RecompressShape> shapes, long[][] blockBytes,
        RecompressLevelSample basePart, RecompressLevelSample overviewPart, CancellationToken ct)
    {
        // tileCount spans every directory, while restAux sums raw bytes only for directories from
        // index 2 on, which are never sampled.
        long restAux = 0, tileCount = 0;
        for (int i = 0; i < shapes.Count; i++)
        {
            tileCount += shapes[i].TileCount;
            if (i >= 2)
            {
                restAux += Sum(blockBytes[i]);
            }
        }
        // The estimate is flagged exact only when both sampled directories were measured in full
        // and no raw bytes remain to be scaled by ratio.
        bool exact = basePart.IsExact && overviewPart.IsExact && restAux == 0;
        ReadOnlySpan<int> ladder = RecompressQuality.Ladder;
        var rows = new List<RecompressEstimate>(ladder.Length + 1);
        for (int step = 0; step < ladder.Length; step++)
        {
            // Each ladder position doubles as the step index into every measurement's per-step
            // byte and error arrays.
            rows.Add(EstimateAt(basePart, overviewPart, restAux, step, ladder[step], exact));
        }
        // The extra row uses step index ladder.Length with quality 0, which EstimateAt reports
        // with infinite PSNR.
        rows.Add(EstimateAt(basePart, overviewPart, restAux, ladder.Length, 0, exact));
        // Crops come from a fresh measurement of the median base tile, since the parallel run kept
        // no pixels.
        var (extent, original, crops) = Crop(path, shapes[0], basePart, ct);
        // HasAlpha is reported only for four-sample images, and the working-space factor is fixed
        // at 1 on this path.
        return new RecompressPreview(new FileInfo(path).Length, tileCount, shapes.Count,
            shapes[0].Width, shapes[0].Height, shapes[0].HasAlpha && shapes[0].SamplesPerPixel == 4,
            rows, extent, original, crops, 1d);
    }

    /// 중앙값 타일의 왼쪽 위 조각을 원본과 각 단계로 잘라 낸다.
    private static (int Extent, byte[] Original, IReadOnlyList<byte[]> Steps) Crop(string path, RecompressShape shape,
        RecompressLevelSample basePart, CancellationToken ct)
    {
        // With no successful base sample there is nothing to crop, so a zero extent and empty
        // arrays are returned.
        if (!basePart.TryGetMedian(out int median))
        {
            return (0, Array.Empty<byte>(), Array.Empty<byte[]>());
        }
        ct.ThrowIfCancellationRequested();
        using var worker = new SampleWorker(path, 0, shape);
        // Pixels is read only after Measure succeeds, because Measure clears it at the start of
        // every attempt.
        TileLadderPixels? pixels = worker.Measure(median, true) is null ? null : worker.Pixels;
        if (pixels is null)
        {
            return (0, Array.Empty<byte>(), Array.Empty<byte[]>());
        }
        // Example: a 512-pixel tile gives a 256 extent, while a 128-pixel tile gives 128.
        int extent = Math.Min(MaxCropExtent, shape.TileWidth);
        var crops = new List<byte[]>(pixels.Steps.Count);
        for (int i = 0; i < pixels.Steps.Count; i++)
        {
            crops.Add(CropOut(pixels.Steps[i], shape.TileWidth, extent));
        }
        return (extent, CropOut(pixels.Original, shape.TileWidth, extent), crops);
    }

    /// <summary>
    /// Copies the top-left extent by extent square out of a tile stored at three bytes per pixel
    /// with a row stride of tileSize pixels. Example: with tileSize 512 and extent 256, each of the
    /// 256 rows copies 768 bytes from offset y times 1536. An empty tile yields an empty array.
    /// </summary>
    internal static byte[] CropOut(byte[] tile, int tileSize, int extent)
    {
        if (tile.Length == 0)
        {
            return Array.Empty<byte>();
        }
        var result = new byte[extent * extent * 3];
        for (int y = 0; y < extent; y++)
        {
            Array.Copy(tile, y * tileSize * 3, result, y * extent * 3, extent * 3);
        }
        return result;
    }

    private static RecompressEstimate EstimateAt(RecompressLevelSample basePart, RecompressLevelSample overviewPart,
        long restAux, int step, int quality, bool exact)
    {
        // Base and overview each project their own ratio onto their own raw total.
        var (baseMean, baseHalf) = basePart.Project(step);
        var (overviewMean, overviewHalf) = overviewPart.Project(step);
        // Directories beyond the second reuse the overview ratio, and their half-width takes the
        // overview's relative half-width. Example: restAux 1,000,000 at ratio 0.3 adds 300,000
        // bytes, and an overview of 50,000 plus or minus 5,000 gives that part plus or minus
        // 30,000.
        double rest = restAux * overviewPart.Ratio(step);
        double restHalf = overviewMean > 0 ? rest * (overviewHalf / overviewMean) : 0;
        double total = baseMean + overviewMean + rest;
        // Half-widths combine as a root sum of squares, treating the three parts as independent;
        // for example, 3,000, 4,000 and 0 give 5,000.
        double halfWidth = Math.Sqrt(baseHalf * baseHalf + overviewHalf * overviewHalf + restHalf * restHalf);
        // PSNR comes from the base sample alone.
        return new RecompressEstimate(quality, (long)Math.Round(total), (long)Math.Round(halfWidth),
            quality == 0 ? double.PositiveInfinity : basePart.Psnr(step), exact);
    }

    private static long Sum(long[] values)
    {
        long total = 0;
        for (int i = 0; i < values.Length; i++) total += values[i];
        return total;
    }

    /// 병렬 작업자 하나가 쓰는 Tiff 핸들과 재압축 탐침이다.
    private sealed class SampleWorker : IDisposable
    {
        private readonly Tiff? _tif;
        private readonly RecompressShape _shape;
        private readonly TileLadderProbe _probe;
        /// <summary>
        /// Decoded-tile buffer sized by TileSize for the selected directory, reused for every tile
        /// this worker reads.
        /// </summary>
        private readonly byte[] _source;
        private readonly int _tileSize;

        /// <summary>
        /// If opening or selecting the directory fails, the handle is dropped, and every later
        /// Measure call returns null.
        /// </summary>
        public SampleWorker(string path, int directory, RecompressShape shape)
        {
            _shape = shape;
            _tileSize = shape.TileWidth;
            _tif = Tiff.Open(path, "r");
            if (_tif is not null && !_tif.SetDirectory((short)directory))
            {
                _tif.Dispose();
                _tif = null;
            }
            _source = _tif is null ? Array.Empty<byte>() : new byte[_tif.TileSize()];
            _probe = new TileLadderProbe(_tileSize, shape.SamplesPerPixel);
        }

        public TileLadderPixels? Pixels { get; private set; }

        /// <summary>
        /// Decodes one tile into the reused buffer, clips it to the live extent and runs the ladder
        /// probe; with keepPixels the probe's pixel copies stay in Pixels until the next call.
        /// </summary>
        public TileMeasurement? Measure(int index, bool keepPixels)
        {
            // Cleared first so a failed call never leaves the previous tile's pixels visible.
            Pixels = null;
            if (_tif is null || _tif.ReadEncodedTile(index, _source, 0, -1) <= 0)
            {
                return null;
            }
            var (width, height) = LiveExtent(index);
            TileLadderResult? result = _probe.Measure(_source, width, height, keepPixels);
            if (result is null)
            {
                return null;
            }
            Pixels = result.Pixels;
            // The tile's raw compressed size is stored as the auxiliary value paired with its
            // per-step recompressed bytes.
            return new TileMeasurement(_tif.RawTileSize(index), result.Bytes, result.SquaredError, result.OpaquePixels);
        }

        /// 가장자리 타일에서 그림 안에 드는 가로·세로 크기다.
        private (int Width, int Height) LiveExtent(int index)
        {
            // Columns is kept at least 1 so the division cannot fail. Example: width 1000, tile
            // 256 and four columns put index 3 in column 3, whose live width is 1000 minus 768, or
            // 232.
            int columns = Math.Max(1, _shape.Columns);
            int column = index % columns;
            int row = index / columns;
            return (Math.Clamp(_shape.Width - column * _tileSize, 0, _tileSize),
                Math.Clamp(_shape.Height - row * _tileSize, 0, _tileSize));
        }

        public void Dispose() => _tif?.Dispose();
    }
}

/// <summary>
/// 한 디렉터리에서 고른 표본 타일의 측정값 묶음이다. 전수 구간에서는 합계가 정확한 값이며,
/// 표본 구간에서는 비율로 환산한 추정이다.
/// </summary>
internal sealed class RecompressLevelSample
{
    private readonly int[] _ordered;
    private readonly IDictionary<int, TileMeasurement> _rows;
    private readonly bool _partial;

    /// <summary>
    /// BlockCount counts every tile in the directory, zero-byte ones included, and AuxTotal sums
    /// all raw sizes, not only the sampled ones.
    /// </summary>
    public RecompressLevelSample(long[] aux, int[] ordered,
        IDictionary<int, TileMeasurement> rows, bool partial)
    {
        ArgumentNullException.ThrowIfNull(aux);
        ArgumentNullException.ThrowIfNull(ordered);
        ArgumentNullException.ThrowIfNull(rows);
        _ordered = ordered;
        _rows = rows;
        _partial = partial;
        BlockCount = aux.Length;
        long total = 0;
        for (int i = 0; i < aux.Length; i++) total += aux[i];
        AuxTotal = total;
    }

    public long AuxTotal { get; }
    public int BlockCount { get; }

    /// <summary>
    /// A directory with zero-byte tiles never reaches BlockCount here, since such tiles are never
    /// sample candidates; an empty sample counts as exact.
    /// </summary>
    public bool IsExact => !_partial && (_ordered.Length == 0 || _ordered.Length >= BlockCount);

    public bool TryGetMedian(out int index)
    {
        if (_ordered.Length == 0) { index = 0; return false; }
        // ordered is in ascending raw size, so the middle entry is the median-sized tile; with
        // five tiles it is ordered[2].
        index = _ordered[_ordered.Length / 2];
        return true;
    }

    /// <summary>
    /// Pooled ratio of recompressed to raw bytes over the sampled tiles, 0 when the raw bytes sum
    /// to nothing. Example: raw 4,000 and 6,000 recompressed to 1,000 and 2,000 give 0.3.
    /// </summary>
    public double Ratio(int step)
    {
        long raw = 0, bytes = 0;
        for (int i = 0; i < _ordered.Length; i++)
        {
            var row = _rows[_ordered[i]];
            raw += row.Aux;
            bytes += row.Bytes[step];
        }
        return raw <= 0 ? 0d : (double)bytes / raw;
    }

    /// <summary>비율 추정량을 전체 원본 바이트로 확장한다. 표준오차는 표본의 쌍(짝수 순, 홀수 순)
    /// 차분으로 구한다.</summary>
    public (double Mean, double HalfWidth95) Project(int step)
    {
        if (_ordered.Length == 0 || AuxTotal <= 0)
        {
            return (0, 0);
        }
        double ratio = Ratio(step), mean = AuxTotal * ratio;
        if (IsExact)
        {
            return (mean, 0);
        }
        double sum = 0;
        int pairs = 0;
        // Residuals, bytes minus ratio times raw, are differenced between neighbours in size
        // order, pairing (0,1), (2,3) and so on; an odd last tile is left unpaired. Each squared
        // difference estimates twice the residual variance, hence the division by 2 times pairs.
        for (int i = 0; i + 1 < _ordered.Length; i += 2)
        {
            var even = _rows[_ordered[i]];
            var odd = _rows[_ordered[i + 1]];
            double d = odd.Bytes[step] - ratio * odd.Aux - (even.Bytes[step] - ratio * even.Aux);
            sum += d * d;
            pairs++;
        }
        // A single sample forms no pair, so its half-width is zero.
        if (pairs == 0)
        {
            return (mean, 0);
        }
        // Ratio-estimator variance with finite population correction: N squared times (1 minus n
        // over N), divided by n, times s squared. Example: N 1,000, n 96 and s squared 400 give
        // about 3.77 million, a half-width near 3,804 bytes after taking 1.96 times the root.
        double variance = (double)BlockCount * BlockCount
            * (1 - (double)_ordered.Length / BlockCount) / _ordered.Length * (sum / (2 * pairs));
        return (mean, 1.96d * Math.Sqrt(Math.Max(variance, 0)));
    }

    /// <summary>Σe/(3T), PSNR = 10log10(255²/MSE). 선택된 타일만 기준이다.</summary>
    public double Psnr(int step)
    {
        double error = 0;
        long pixels = 0;
        for (int i = 0; i < _ordered.Length; i++)
        {
            var row = _rows[_ordered[i]];
            error += row.SquaredError[step];
            pixels += row.OpaquePixels;
        }
        if (pixels <= 0)
        {
            return double.PositiveInfinity;
        }
        // Squared error is averaged over three channels of opaque pixels. Example: an MSE of
        // 6.5025 gives 10 log10 of 10,000, which is 40 dB; zero error gives positive infinity.
        double mse = error / (pixels * 3d);
        return mse > 0 ? 10d * Math.Log10(255d * 255d / mse) : double.PositiveInfinity;
    }

    /// <summary>표본이 없을 때 쓰는 빈 측정이다.</summary>
    public static RecompressLevelSample Empty { get; } = new([], [], new Dictionary<int, TileMeasurement>(), false);
}

/// <summary>
/// 표본 타일을 원본 바이트 크기 순으로 정렬한 뒤 고른 간격으로 고른다.
/// </summary>
internal static class RecompressSample
{
    public const int BaseCount = 96;
    public const int OverviewCount = 32;

    /// 전수 조사의 경계다. 후보 타일 수가 이보다 적으면 모두 측정한다.
    public const int WholeBelow = 256;

    /// <summary>
    /// Uses the default census threshold of 256 candidates.
    /// </summary>
    public static int[] Choose(ReadOnlySpan<long> blockBytes, int want, double phase)
        => Choose(blockBytes, want, phase, WholeBelow);

    /// <summary>경계를 호출부에서 옮겨 시험할 수 있다. 표본 위치는 크기 순서를 매긴 뒤 고른 위치 그대로다.</summary>
    public static int[] Choose(ReadOnlySpan<long> blockBytes, int want, double phase, int wholeBelow)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(want);
        int[] candidates = Candidates(blockBytes);
        if (candidates.Length == 0)
        {
            return [];
        }
        // 바이트 수 오름차순으로 정렬하고, 바이트 수가 같으면 타일 번호로 가른다.
        Array.Sort(ByteKeys(blockBytes, candidates), candidates);
        // Below the threshold every nonzero tile is measured, so a directory with 200 candidates
        // measures all 200 even when want is 32.
        if (candidates.Length < wholeBelow || candidates.Length <= want)
        {
            return candidates;
        }
        return Stride(candidates, want, phase);
    }

    /// 0바이트 타일은 표본 후보가 아니다.
    private static int[] Candidates(ReadOnlySpan<long> blockBytes)
    {
        int count = 0;
        for (int i = 0; i < blockBytes.Length; i++) if (blockBytes[i] > 0) count++;
        int[] result = new int[count];
        int pos = 0;
        for (int i = 0; i < blockBytes.Length; i++) if (blockBytes[i] > 0) result[pos++] = i;
        return result;
    }

    private static (long Key, int Index)[] ByteKeys(ReadOnlySpan<long> blockBytes, int[] candidates)
    {
        var result = new (long Key, int Index)[candidates.Length];
        for (int i = 0; i < candidates.Length; i++) result[i] = (blockBytes[candidates[i]], candidates[i]);
        return result;
    }

    /// <summary>
    /// Takes want positions spaced n over want apart, offset into the first stride by phase.
    /// Example: 1,000 candidates, want 96 and phase 0.5 give a step near 10.42, a start near 5.21
    /// and positions 5, 15, 26, 36 and onward.
    /// </summary>
    private static int[] Stride(int[] sorted, int want, double phase)
    {
        double step = (double)sorted.Length / want;
        // Phase is clamped below 1 so the first position stays inside the first stride.
        double start = Math.Clamp(phase, 0, 0.999d) * step;
        var result = new int[want];
        int written = 0, last = -1;
        for (int i = 0; i < want; i++)
        {
            // Stride runs only with more candidates than want, so the step exceeds 1 and the start
            // stays below one step; positions therefore rise and stay below the length, and the
            // clamp and skip only guard that.
            int position = Math.Min(sorted.Length - 1, (int)(start + i * step));
            if (position <= last) continue;
            last = position;
            result[written++] = sorted[position];
        }
        return written == want ? result : result[..written];
    }
}
