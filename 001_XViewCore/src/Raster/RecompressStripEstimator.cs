/*
 * Estimates the recompressed size and error of a strip-backed TIFF without recompressing all of
 * it. Per-strip byte counts are folded into 512-row super-bands, a few bands are picked, and
 * BandRun reads each one and measures sampled 256-pixel tiles at the base level and again after
 * halving for the first overview level. Combine then projects per-quality totals, extrapolating
 * any smaller levels from the base-to-overview density trend. The centre band also supplies the
 * crops for the preview's visual diff.
 */
using System.Collections.Concurrent;
using BitMiracle.LibTiff.Classic;
using XView.Abstractions;
using XView.Core.Codecs;

namespace XView.Core.Raster;

/// <summary>
/// Generates the preflight projection for strip-backed sources.
/// </summary>
internal static class RecompressStripEstimator
{
    /// <summary>
    /// Tile edge used for the output pyramid's tile count and for the measured probe tiles.
    /// </summary>
    private const int TileSize = 256;
    /// <summary>
    /// Upper clamp on how much bytes-per-pixel may rise from one pyramid level to the next.
    /// </summary>
    private const double MaxDensityGrowth = 2d;
    /// <summary>
    /// Passed to the preview as a 4/3 factor (1 + 1/3).
    /// </summary>
    private const double StripSpillFraction = 1d / 3d;

    /// <summary>
    /// Runs before any member of this class is used, so the quiet error handler is installed before
    /// the first Tiff.Open here.
    /// </summary>
    static RecompressStripEstimator()
    {
        TiffQuietErrorHandler.Install();
    }

    /// <summary>
    /// Every failure along the way, from an empty pyramid to a failed band measurement, is reported
    /// as the same Unreadable refusal.
    /// </summary>
    public static RecompressPreview Estimate(string path, in RecompressShape shape, double phase, CancellationToken ct)
    {
        var levels = TilePyramidLadder.Build(shape.Width, shape.Height);
        if (levels.Count == 0)
            return RecompressPreview.Refused(RecompressRefusal.Unreadable);
        // Compressed bytes per super-band come from strip byte counts alone, with no pixels
        // decoded; band selection and the level samples both use them.
        var band = ReadBandBytes(path, in shape);
        if (band.Length == 0)
            return RecompressPreview.Refused(RecompressRefusal.Unreadable);
        // Band indices picked from the band-byte profile and phase; each pick is used as an index
        // into band.
        var picks = RecompressSample.Choose(band, RecompressStripSample.BandCount, phase, RecompressStripSample.WholeBelow);
        if (picks.Length == 0)
            return RecompressPreview.Refused(RecompressRefusal.Unreadable);
        // One reader and one set of buffers are shared by all picks, so bands are measured one
        // after another.
        using var run = new BandRun(path, in shape, levels, phase);
        if (!run.IsOpen)
            return RecompressPreview.Refused(RecompressRefusal.Unreadable);
        foreach (var pick in picks)
        {
            ct.ThrowIfCancellationRequested();
            // The centre pick also keeps its plain crop: the preview's diff baseline.
            if (!run.Measure(pick, band[pick], keepCrop: pick == picks[picks.Length / 2], ct))
                return RecompressPreview.Refused(RecompressRefusal.Unreadable);
        }
        // By this point every pick has been measured, so Combine sees a full entry per pick at the
        // base level.
        return Combine(path, in shape, levels, band, picks, run);
    }

    private static long[] ReadBandBytes(string path, in RecompressShape shape)
    {
        using var tif = Tiff.Open(path, "r");
        // Strip byte counts are read from the first directory, the full-resolution page the shape
        // describes.
        if (tif is null || !tif.SetDirectory(0)) return [];
        // Example: strips of 16 rows over a 2000-row image fall into four 512-row bands, and the
        // last band takes rows 1536 to 1999.
        return RecompressStripSample.BandBytes(RecompressLevels.ReadStripBytes(tif, shape.StripCount), shape.RowsPerStrip, shape.Height, RecompressStripSample.SuperBandRows);
    }

    private static RecompressPreview Combine(
        string path,
        in RecompressShape shape,
        IReadOnlyList<PageDimensions> levels,
        long[] auxiliary,
        int[] picks,
        BandRun run)
    {
        // Only picks that have a base measurement are passed on, so a band without an entry is
        // left out of the projection.
        var picked = picks.Where(run.Base.ContainsKey).ToArray();
        var partial = run.IsPartial;
        var basePart = new RecompressLevelSample(auxiliary, picked, run.Base, partial);
        // A single-level pyramid has no overview, so an empty sample stands in and adds nothing.
        var overviewPart = levels.Count > 1
            ? new RecompressLevelSample(auxiliary, picks.Where(run.Overview.ContainsKey).ToArray(), run.Overview, partial)
            : RecompressLevelSample.Empty;
        // With three or more levels the smaller ones are extrapolated, so the result cannot be
        // exact.
        var exact = basePart.IsExact && overviewPart.IsExact && levels.Count <= 2;
        ReadOnlySpan<int> qualities = RecompressQuality.Ladder;
        var estimates = new List<RecompressEstimate>(qualities.Length + 1);
        // One estimate per quality on the ladder, with step matching the index into each
        // measurement's bytes and error arrays.
        for (var step = 0; step < qualities.Length; step++)
            estimates.Add(EstimateAt(basePart, overviewPart, levels, step, qualities[step], exact));
        // The extra final step, at index Ladder.Length, is the last slot of each measurement and
        // is labelled quality 0.
        estimates.Add(EstimateAt(basePart, overviewPart, levels, qualities.Length, 0, exact));
        // Tile count and level count describe the output pyramid, not the sampled bands.
        return new RecompressPreview(
            new FileInfo(path).Length,
            CountTiles(levels),
            levels.Count,
            shape.Width,
            shape.Height,
            shape.HasAlpha && shape.SamplesPerPixel == 4,
            estimates,
            run.CropExtent,
            run.CropOriginal,
            run.Crops,
            1 + StripSpillFraction);
    }

    private static RecompressEstimate EstimateAt(
        RecompressLevelSample basePart,
        RecompressLevelSample overviewPart,
        IReadOnlyList<PageDimensions> levels,
        int step,
        int quality,
        bool exact)
    {
        // Each part returns projected bytes and an error figure for this step.
        var (baseBytes, baseError) = basePart.Project(step);
        var (overviewBytes, overviewError) = overviewPart.Project(step);
        // Levels below the overview are extrapolated from it.
        var restBytes = ExtrapolateRest(levels, baseBytes, overviewBytes);
        // Extrapolated levels get the overview's error-to-bytes ratio, e.g. overview 1,000 bytes
        // with error 50 and rest 400 bytes gives rest error 20.
        var restError = overviewBytes > 0 ? restBytes * (overviewError / overviewBytes) : 0;
        var bytes = baseBytes + overviewBytes + restBytes;
        // The three parts' errors are combined as the square root of the sum of their squares.
        var error = Math.Sqrt(baseError * baseError + overviewError * overviewError + restError * restError);
        // For the quality-0 step PSNR is reported as infinity instead of being taken from the base
        // sample.
        return new RecompressEstimate(
            quality,
            (long)Math.Round(bytes),
            (long)Math.Round(error),
            quality == 0 ? double.PositiveInfinity : basePart.Psnr(step),
            exact);
    }

    // Each level below the overview is extrapolated geometrically from the base-to-overview
    // density growth, capped at twice the density per level.
    private static double ExtrapolateRest(IReadOnlyList<PageDimensions> levels, double baseBytes, double overviewBytes)
    {
        // Nothing is extrapolated without a third level or without positive bytes at both measured
        // levels, which also keeps the divisions below away from zero.
        if (levels.Count <= 2 || overviewBytes <= 0 || baseBytes <= 0)
            return 0;
        var basePixels = (double)levels[0].Width * levels[0].Height;
        var overviewPixels = (double)levels[1].Width * levels[1].Height;
        var last = overviewBytes / overviewPixels;
        // Example: base 1,000,000 bytes over 1,000×1,000 px is 1 byte/px, and overview 375,000
        // bytes over 500×500 px is 1.5, so growth is 1.5 and a 250×250 third level gets 2.25 ×
        // 62,500 = 140,625 bytes. A density drop clamps growth to 1.
        var growth = Math.Clamp(last / (baseBytes / basePixels), 1, MaxDensityGrowth);
        var rest = 0d;
        for (var index = 2; index < levels.Count; index++)
        {
            // Density is compounded once per level, so level n is projected at the overview
            // density times growth^(n−1).
            last *= growth;
            rest += last * levels[index].Width * (double)levels[index].Height;
        }
        return rest;
    }

    private static long CountTiles(IReadOnlyList<PageDimensions> levels)
    {
        var count = 0L;
        for (var index = 0; index < levels.Count; index++)
            count += (long)Blocks(levels[index].Width) * Blocks(levels[index].Height);
        return count;
    }

    private static int Blocks(int extent) => (extent - 1) / TileSize + 1;

    /// <summary>
    /// Reads sampled super-bands, measures them at the base level and, when another level exists, halved at the overview level, in 256-pixel tiles.
    /// </summary>
    /// <remarks>
    /// Dispose closes the shared strip reader.
    /// </remarks>
    private sealed class BandRun : IDisposable
    {
        private readonly StripBandReader _reader;
        private readonly RecompressShape _shape;
        private readonly IReadOnlyList<PageDimensions> _levels;
        /// <summary>
        /// Holds one full super-band: width × 512 rows × samples per pixel, sized in long
        /// arithmetic.
        /// </summary>
        private readonly byte[] _band;
        /// <summary>
        /// Holds the halved band for the first overview level: its width × 256 rows; left empty
        /// when there is only one level.
        /// </summary>
        private readonly byte[] _half;
        private readonly double _phase;
        /// <summary>
        /// Workers are reused across tile rows and bands, so probes and tile buffers are not
        /// allocated again for each tile.
        /// </summary>
        private readonly ConcurrentBag<Worker> _pool = new();

        /// <summary>Creates a band measurement run; the levels are borrowed until dispose.</summary>
        public BandRun(string path, in RecompressShape shape, IReadOnlyList<PageDimensions> levels, double phase)
        {
            _shape = shape;
            _levels = levels;
            _phase = phase;
            _reader = new StripBandReader(path, shape);
            _band = new byte[shape.Width * (long)RecompressStripSample.SuperBandRows * shape.SamplesPerPixel];
            _half = levels.Count > 1 ? new byte[levels[1].Width * (long)(RecompressStripSample.SuperBandRows / 2) * shape.SamplesPerPixel] : [];
        }

        /// <summary>
        /// Measurements keyed by band index; they are written in Measure and read by Combine.
        /// </summary>
        public ConcurrentDictionary<int, TileMeasurement> Base { get; } = new();

        public ConcurrentDictionary<int, TileMeasurement> Overview { get; } = new();

        /// <summary>
        /// Becomes true once any band samples fewer tile columns than it has, and it never resets.
        /// </summary>
        public bool IsPartial { get; private set; }
        public int CropExtent { get; private set; }
        public byte[] CropOriginal { get; private set; } = [];
        public IReadOnlyList<byte[]> Crops { get; private set; } = [];

        public bool IsOpen => _reader.IsOpen;

        /// <summary>
        /// Reads, halves as needed, and summarises one band. Returns false when the read or a measurement fails.
        /// </summary>
        public bool Measure(int band, long aux, bool keepCrop, CancellationToken ct)
        {
            // Example: band 3 starts at row 1536; with a height of 1,800 it reads only the 264
            // rows that remain.
            var top = band * RecompressStripSample.SuperBandRows;
            var rows = Math.Min(RecompressStripSample.SuperBandRows, _shape.Height - top);
            if (rows <= 0 || !_reader.TryRead(top, rows, _band, ct))
                return false;
            // Only the base fold may keep the crop; the overview fold always passes false.
            var basePart = Fold(_band, _levels[0].Width, rows, aux, keepCrop, ct);
            if (basePart is null) return false;
            Base[band] = basePart;
            if (_levels.Count <= 1)
                return true;
            // The halved row count returned here, not half of rows, sets the overview fold's
            // height.
            var halvedRows = BandHalver.Halve(_band, _levels[0].Width, rows, _shape.SamplesPerPixel, _half, 0, _levels[1].Width);
            var overviewPart = Fold(_half, _levels[1].Width, halvedRows, aux, false, ct);
            if (overviewPart is null) return false;
            Overview[band] = overviewPart;
            return true;
        }

        private TileMeasurement? Fold(byte[] band, int width, int rows, long aux, bool keepCrop, CancellationToken ct)
        {
            // Example: width 1,500 gives 6 tile columns, so all of them are picked; width 5,000
            // gives 20, and only 6 are sampled.
            var columns = (width - 1) / TileSize + 1;
            var picked = RecompressStripSample.Columns(columns, RecompressStripSample.ColumnsPerBand, _phase);
            if (picked.Length == 0) return null;
            IsPartial |= picked.Length < columns;
            var levels = RecompressQuality.Ladder.Length + 1;
            var bytes = new long[levels];
            var error = new double[levels];
            var opaque = 0L;
            // Byte counts are scaled up to the whole band width (20 columns with 6 picked gives
            // about 3.33), while squared error and opaque pixels are summed unscaled.
            var multiplier = (double)columns / picked.Length;
            // A 512-row band is measured as two tile rows; a short last band gives a shorter final
            // tile row.
            for (var top = 0; top < rows; top += TileSize)
            {
                var tileRows = Math.Min(TileSize, rows - top);
                var results = Bake(band, width, top, tileRows, picked, keepCrop, ct);
                // A probe that returns no result leaves the count short, and the whole band then
                // counts as failed.
                if (results.Count != picked.Length) return null;
                Accumulate(results, bytes, error, ref opaque, multiplier);
            }
            return new TileMeasurement(aux, bytes, error, opaque);
        }

        /// <summary>
        /// Packs the picked tile columns into pooled worker tiles and measures them in parallel.
        /// </summary>
        /// <remarks>
        /// The caller must not reenter this method or mutate the band while it runs. Every worker returns to the pool.
        /// </remarks>
        private IReadOnlyList<TileLadderResult> Bake(byte[] band, int width, int top, int rows, int[] picked, bool keepCrop, CancellationToken ct)
        {
            // Results are keyed by column, so the order workers finish in does not matter, and
            // Accumulate only sums them.
            var results = new ConcurrentDictionary<int, TileLadderResult>();
            var middle = picked[picked.Length / 2];
            // Rent is the per-thread initializer and _pool.Add the finalizer, so each thread holds
            // one worker for the loop and hands it back at the end.
            Parallel.ForEach(
                picked,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount), CancellationToken = ct },
                Rent,
                (column, _, worker) =>
                {
                    // The last column may be partly filled: width 600 at column 2 leaves 88 live
                    // columns.
                    var columns = LiveColumns(width, column);
                    BandTilePacker.Pack(band, width, _shape.SamplesPerPixel, column * TileSize, top, rows, TileSize, _shape.SamplesPerPixel, worker.Tile);
                    // The crop is taken only from the first tile row of the middle picked column.
                    var wantCrop = keepCrop && top == 0 && column == middle;
                    if (worker.Probe.Measure(worker.Tile, columns, rows, wantCrop) is { } result)
                    {
                        results[column] = result;
                        if (wantCrop && result.Pixels is { } pixels) KeepCrop(pixels);
                    }
                    return worker;
                },
                _pool.Add);
            return results.Values.ToArray();
        }

        /// <summary>Counts populated columns in a tile, clamped to the tile size.</summary>
        private static int LiveColumns(int width, int column) => Math.Clamp(width - column * TileSize, 0, TileSize);

        /// <summary>Scales each job's per-step bytes by the sampling multiplier and adds them, with its error and opaque pixels, to the totals.</summary>
        /// <remarks>Every job must keep the step count shared by bytes and error.</remarks>
        private static void Accumulate(IReadOnlyList<TileLadderResult> results, long[] bytes, double[] error, ref long opaque, double multiplier)
        {
            foreach (var job in results)
            {
                for (var step = 0; step < bytes.Length; step++)
                {
                    // Each step's bytes are rounded after scaling, so the totals are sums of
                    // per-tile rounded values.
                    bytes[step] += (long)Math.Round(job.Bytes[step] * multiplier);
                    error[step] += job.SquaredError[step];
                }
                opaque += job.OpaquePixels;
            }
        }

        /// <summary>
        /// Keeps crops of the original tile and of every step.
        /// </summary>
        /// <remarks>
        /// Only the crop properties change.
        /// </remarks>
        private void KeepCrop(TileLadderPixels pixels)
        {
            // The crop extent is the full tile size, so each crop covers the whole 256-pixel tile.
            var extent = TileSize;
            var crops = new List<byte[]>(pixels.Steps.Count);
            foreach (var step in pixels.Steps)
                crops.Add(RecompressEstimator.CropOut(step, TileSize, extent));
            CropExtent = extent;
            CropOriginal = RecompressEstimator.CropOut(pixels.Original, TileSize, extent);
            Crops = crops;
        }

        /// <summary>
        /// Reuses one worker or allocates a matching tile sized for the band column probe.
        /// </summary>
        private Worker Rent() => _pool.TryTake(out var worker) ? worker : new Worker(TileSize, _shape.SamplesPerPixel);

        /// <summary>
        /// Only the strip reader is released; the pooled workers hold nothing to dispose.
        /// </summary>
        public void Dispose() => _reader.Dispose();

        /// <summary>
        /// Pairs a probe with a tile buffer of tileSize² × samples bytes that Pack fills before
        /// each Measure.
        /// </summary>
        private sealed class Worker
        {
            public Worker(int tileSize, int samples)
            {
                Probe = new TileLadderProbe(tileSize, samples);
                Tile = new byte[tileSize * tileSize * samples];
            }
            public TileLadderProbe Probe { get; }
            public byte[] Tile { get; }
        }
    }
}
