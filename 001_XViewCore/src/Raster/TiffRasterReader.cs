/*
 * Reads rectangular pixel regions from tiled or stripped TIFF files at any level of a pyramid. The
 * levels are the file's own reduced directories plus levels made by sampling the smallest one at a
 * fixed step. Open scans the directories once and keeps that libtiff handle in a shared bag.
 * ReadRegion checks the request, rents a premultiplied BGRA buffer and passes the work to a
 * RegionRead. RegionRead groups the requested rows by block row and reads those bands in parallel,
 * each worker borrowing a handle from the bag and returning it when it finishes. An optional
 * preview receives one copy taken once half the bands are done.
 */
using System.Collections.Concurrent;
using BitMiracle.LibTiff.Classic;
using XView.Abstractions;
using XView.Core.Codecs;
using XView.Core.Geo;

namespace XView.Core.Raster;

/// <summary>
/// 타일이나 스트립으로 된 TIFF 의 판독기. 레벨은 파일의 축소 디렉터리(<see cref="RasterLevelOrigin.Directory"/>)와,
/// 가장 작은 디렉터리에서 s 줄·s 칸마다 하나를 골라 세운 레벨(<see cref="RasterLevelOrigin.RowSkip"/>)이다.
/// 영역은 칸 줄 단위 띠(<see cref="RasterBlockBands"/>)로 나뉘어, 띠마다 제 TIFF 핸들을 가진 일꾼이 병렬로 읽는다.
/// </summary>
public sealed class TiffRasterReader : IRasterReader, IProgressiveRasterReader
{
    /// <summary>축소 레벨의 가로나 세로가 이보다 작아지면 더 쌓지 않는다.</summary>
    private const int MinLevelExtent = 128;

    /// <summary>
    /// Caps the directory levels and the row-skip levels together, because both loops in ScanLevels
    /// test the same count.
    /// </summary>
    private const int MaxLevels = 16;

    private readonly string _path;
    private readonly RasterReadConcurrency _concurrency;
    /// <summary>레벨마다 알파가 없는지 — 알파 표본을 가진 디렉터리는 불투명을 약속하지 않는다.</summary>
    private readonly bool[] _opaque;
    /// <summary>
    /// libtiff 핸들은 한 스레드만 쓸 수 있어, 일꾼마다 하나씩 빌려 가고 돌려받는다.
    /// </summary>
    private readonly ConcurrentBag<Tiff> _handles = new();
    /// <summary>
    /// Set by Dispose; ReadRegion checks it and throws ObjectDisposedException once it is set.
    /// </summary>
    private bool _disposed;

    static TiffRasterReader() => TiffQuietErrorHandler.Install();

    private TiffRasterReader(string path, RasterReadConcurrency concurrency, RasterPyramid levels, bool[] opaque)
    {
        _path = path;
        _concurrency = concurrency;
        Levels = levels;
        _opaque = opaque;
    }

    /// <inheritdoc />
    public PageDimensions FullSize => Levels.FullSize;

    /// <inheritdoc />
    public RasterPyramid Levels { get; }

    /// <summary>
    /// Reports every failure except a null or empty path as a failed result rather than an
    /// exception.
    /// </summary>
    public static RasterOpenResult Open(string path, RasterReadConcurrency concurrency)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        Tiff? tif;
        try
        {
            tif = Tiff.Open(path, "r");
        }
        catch (IOException error)
        {
            return RasterOpenResult.Fail(RasterError.IoFailure, error.Message);
        }
        catch (UnauthorizedAccessException error)
        {
            return RasterOpenResult.Fail(RasterError.IoFailure, error.Message);
        }

        if (tif is null)
        {
            return RasterOpenResult.Fail(RasterError.Unreadable, path);
        }

        // Rejects the file when the first directory has a layout that libtiff's RGBA reading calls
        // cannot turn into pixels.
        if (!tif.RGBAImageOK(out string reason))
        {
            tif.Dispose();
            return RasterOpenResult.Fail(RasterError.UnsupportedLayout, reason);
        }

        RasterPyramid levels = ScanLevels(tif, out bool[] opaque);
        // ScanLevels leaves the handle on whichever directory it reached last, so the handle
        // returns to directory 0 before the geo tags are read and before it is lent to a worker.
        if (levels.IsEmpty || !tif.SetDirectory(0))
        {
            tif.Dispose();
            return RasterOpenResult.Fail(RasterError.Unreadable, "첫 디렉터리의 크기나 칸 배치를 읽지 못했다");
        }

        GeoReference geo = GeoTiffTagReader.Read(tif);
        var reader = new TiffRasterReader(path, concurrency, levels, opaque);
        // The handle used for the scan is the first one lent to a worker.
        reader._handles.Add(tif);
        return RasterOpenResult.Ok(reader, geo);
    }

    /// <inheritdoc />
    public RasterReadResult ReadRegion(int levelIndex, in RasterRegion region, IBufferPool pool, CancellationToken ct)
        => ReadRegion(levelIndex, in region, pool, null, ct);

    /// <inheritdoc />
    public RasterReadResult ReadRegion(int levelIndex, in RasterRegion region, IBufferPool pool,
        IRasterPreviewSink? preview, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!Levels.TryGet(levelIndex, out RasterLevel level))
        {
            return RasterReadResult.Fail(RasterError.LevelOutOfRange, $"레벨 {levelIndex} 가 없다");
        }

        if (!region.IsWithin(level.Size))
        {
            return RasterReadResult.Fail(RasterError.RegionOutOfRange, $"{region} 가 {level.Size} 밖이다");
        }

        // Every output pixel takes 4 bytes. A 30000×20000 region needs 2,400,000,000 bytes, which
        // exceeds int.MaxValue (2,147,483,647), so it fails as TooLarge before any buffer is
        // rented.
        long bytes = region.PixelCount * 4L;
        if (bytes > int.MaxValue)
        {
            return RasterReadResult.Fail(RasterError.TooLarge, $"{region} 는 {bytes:N0} 바이트라 버퍼 하나(2GiB)를 넘는다");
        }

        PixelBuffer output;
        try
        {
            // Only OutOfMemoryException from the pool is turned into a result; any other exception
            // propagates.
            output = pool.Rent(region.Width, region.Height, PixelFormat.Bgra32Premul);
        }
        catch (OutOfMemoryException error)
        {
            return RasterReadResult.Fail(RasterError.OutOfMemory, error.Message);
        }

        var read = new RegionRead(this, level, region, output, preview, pool);
        // On failure the rented buffer is disposed here. On success it goes out inside the result.
        RasterError failure = read.Run(bytes, ct);
        if (failure != RasterError.None)
        {
            output.Dispose();
            return RasterReadResult.Fail(failure, read.Detail);
        }

        // The opaque flag comes from the level index, so a row-skip level inherits the alpha state
        // of its source directory.
        return RasterReadResult.Ok(output, in level, in region, read.BlocksRead, _opaque[level.Index]);
    }

    /// <summary>
    /// Both explicit interface methods route to the same implementation; only the progressive one
    /// passes a preview sink.
    /// </summary>
    RasterReadResult IRasterReader.ReadRegion(int levelIndex, in RasterRegion region, IBufferPool pool, CancellationToken ct)
        => ReadRegion(levelIndex, in region, pool, null, ct);

    RasterReadResult IProgressiveRasterReader.ReadRegion(int levelIndex, in RasterRegion region, IBufferPool pool,
        IRasterPreviewSink preview, CancellationToken ct)
        => ReadRegion(levelIndex, in region, pool, preview, ct);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Empties the handle bag and disposes each handle taken from it.
        while (_handles.TryTake(out Tiff? tif))
        {
            tif.Dispose();
        }
    }

    /// <summary>
    /// 첫 디렉터리를 1/1 레벨로, 뒤따르는 축소 디렉터리(마스크가 아니고 앞 레벨보다 가로세로 모두 작은 것)를
    /// 다음 레벨로 세운 뒤, 가장 작은 디렉터리에서 2, 4, 8… 줄마다 고른 레벨을 이어 쌓는다.
    /// </summary>
    private static RasterPyramid ScanLevels(Tiff tif, out bool[] opaque)
    {
        var levels = new List<RasterLevel>();
        var alpha = new List<bool>();

        // Walks the directories in file order until MaxLevels is reached or ReadDirectory finds no
        // next directory. Directory 0 is always taken as the full-size level. After it, masks,
        // non-reduced images and directories that are not smaller in both dimensions are skipped,
        // but the scan goes on past them.
        for (short directory = 0; levels.Count < MaxLevels; directory++)
        {
            int kind = tif.GetField(TiffTag.SUBFILETYPE)?[0].ToInt() ?? 0;
            bool reduced = directory == 0
                || ((kind & (int)FileType.REDUCEDIMAGE) != 0 && (kind & (int)FileType.MASK) == 0);

            if (reduced && TryDescribe(tif, out PageDimensions size, out RasterBlockGrid grid)
                && (levels.Count == 0 || (size.Width < levels[^1].Size.Width && size.Height < levels[^1].Size.Height))
                && tif.RGBAImageOK(out _))
            {
                // The level stores its directory number as SourceIndex, which RentHandle later
                // uses to select that directory.
                levels.Add(new RasterLevel(levels.Count, size, 1, RasterLevelOrigin.Directory, directory, grid));
                alpha.Add(tif.GetField(TiffTag.EXTRASAMPLES) is { Length: >= 2 } extra && extra[0].ToInt() > 0);
            }
            else if (levels.Count == 0)
            {
                break;
            }

            if (!tif.ReadDirectory())
            {
                break;
            }
        }

        if (levels.Count > 0)
        {
            // Row-skip levels all sample the last and smallest directory level and reuse its block
            // grid, so reading one means decoding that directory's blocks.
            RasterLevel source = levels[^1];
            bool sourceAlpha = alpha[^1];
            for (int step = 2; levels.Count < MaxLevels; step *= 2)
            {
                // Rounds up so the last partial step still yields a pixel. A 1000×600 source gives
                // 500×300 at step 2 and 250×150 at step 4. At step 8 it would give 125×75, below
                // MinLevelExtent, so stacking stops there.
                int width = (source.Size.Width - 1) / step + 1;
                int height = (source.Size.Height - 1) / step + 1;
                if (width < MinLevelExtent || height < MinLevelExtent)
                {
                    break;
                }

                levels.Add(new RasterLevel(levels.Count, new PageDimensions(width, height), step,
                    RasterLevelOrigin.RowSkip, source.SourceIndex, source.Blocks));
                alpha.Add(sourceAlpha);
            }
        }

        opaque = alpha.Select(hasAlpha => !hasAlpha).ToArray();
        // The pyramid's full size is always the first directory's size.
        return levels.Count == 0 ? RasterPyramid.Empty : new RasterPyramid(levels[0].Size, levels);
    }

    /// <summary>현재 디렉터리의 크기와 칸 격자 — 스트립의 줄 수가 없거나 그림보다 크면 스트립 하나로 본다.</summary>
    private static bool TryDescribe(Tiff tif, out PageDimensions size, out RasterBlockGrid grid)
    {
        int width = tif.GetField(TiffTag.IMAGEWIDTH)?[0].ToInt() ?? 0;
        int height = tif.GetField(TiffTag.IMAGELENGTH)?[0].ToInt() ?? 0;
        size = new PageDimensions(width, height);

        if (tif.IsTiled())
        {
            grid = RasterBlockGrid.ForTiles(width, height,
                tif.GetField(TiffTag.TILEWIDTH)?[0].ToInt() ?? 0, tif.GetField(TiffTag.TILELENGTH)?[0].ToInt() ?? 0);
        }
        else
        {
            // A strip height that is missing, non-positive or taller than the image becomes the
            // image height, so the whole directory is treated as one strip.
            int rows = tif.GetField(TiffTag.ROWSPERSTRIP)?[0].ToInt() ?? height;
            grid = RasterBlockGrid.ForStrips(width, height, rows > 0 && rows <= height ? rows : height);
        }

        // The directory counts only if both the size and the block grid are usable; ScanLevels
        // skips it otherwise.
        return size.IsValid && grid.IsKnown;
    }

    /// <summary>
    /// Reuses a pooled handle when one is free, otherwise opens a new one. The directory is
    /// switched only when the handle is on a different one.
    /// </summary>
    private Tiff? RentHandle(int directory)
    {
        if (!_handles.TryTake(out Tiff? tif))
        {
            tif = Tiff.Open(_path, "r");
        }

        if (tif is not null && tif.CurrentDirectory() != directory && !tif.SetDirectory((short)directory))
        {
            // A handle that cannot reach the directory is disposed here. The resulting null makes
            // the worker's band fail in Run.
            tif.Dispose();
            return null;
        }

        return tif;
    }

    /// <summary>
    /// 영역 읽기 한 건. 띠마다 칸을 RGBA 로 풀어(libtiff 는 아래에서 위로 채운다) 필요한 줄과 칸만 BGRA 로 옮긴다.
    /// </summary>
    private sealed class RegionRead
    {
        private readonly TiffRasterReader _owner;
        private readonly RasterLevel _level;
        private readonly RasterRegion _region;
        private readonly PixelBuffer _output;
        private readonly IRasterPreviewSink? _preview;
        private readonly IBufferPool _pool;
        private readonly int[] _rows;
        private readonly RasterBand[] _bands;
        private readonly RasterBlockGrid _grid;
        private readonly int _sourceHeight;
        private long _blocksRead;
        private int _bandsDone;
        private int _failed;

        public RegionRead(TiffRasterReader owner, RasterLevel level, RasterRegion region, PixelBuffer output,
            IRasterPreviewSink? preview, IBufferPool pool)
        {
            _owner = owner;
            _level = level;
            _region = region;
            _output = output;
            _preview = preview;
            _pool = pool;
            _grid = level.Blocks;
            // A row-skip level reads the rows of its source directory, whose height is the level's
            // height times the step at most.
            _sourceHeight = owner.Levels.Levels.First(l => l.Origin == RasterLevelOrigin.Directory
                && l.SourceIndex == level.SourceIndex).Size.Height;
            // Maps each output row to the source row it samples: with Y=10 and step 4, output rows
            // 0, 1, 2 read source rows 40, 44, 48.
            _rows = new int[region.Height];
            for (int i = 0; i < _rows.Length; i++)
            {
                _rows[i] = (region.Y + i) * level.SampleStep;
            }

            // ReadBand reads one block row per band and copies the output rows RowFrom to RowTo
            // that fall inside it.
            _bands = RasterBlockBands.Split(_rows, _grid.BlockHeight);
        }

        public long BlocksRead => Interlocked.Read(ref _blocksRead);

        public string? Detail { get; private set; }

        public RasterError Run(long bytes, CancellationToken ct)
        {
            // Each worker keeps one int raster the size of a single block, so that block must fit
            // in one array.
            long blockBytes = (long)_grid.BlockWidth * _grid.BlockHeight * 4;
            if (blockBytes > int.MaxValue)
            {
                Detail = $"칸 하나({_grid})가 버퍼 하나를 넘는다";
                return RasterError.TooLarge;
            }

            // The preview shows the bands read so far over a clear background, not the pool's
            // previous contents.
            if (_preview is not null)
            {
                // The buffer is cleared only when a preview will show it, because a read without a
                // preview overwrites every requested pixel anyway.
                _output.AsSpan().Clear();
            }

            int workers = _owner._concurrency.WorkerCountFor(bytes, _bands.Length, blockBytes);
            // Each worker gets its own handle and its own block raster, because a libtiff handle
            // cannot be shared across threads. The last delegate puts a worker's handle back in
            // the owner's bag.
            Parallel.For(0, _bands.Length, new ParallelOptions { MaxDegreeOfParallelism = workers },
                () => (Handle: _owner.RentHandle(_level.SourceIndex), Raster: new int[_grid.BlockWidth * _grid.BlockHeight]),
                (band, loop, worker) =>
                {
                    // After the first failure or a cancellation, the remaining iterations stop
                    // without reading.
                    if (Volatile.Read(ref _failed) != 0 || ct.IsCancellationRequested)
                    {
                        loop.Stop();
                        return worker;
                    }

                    if (worker.Handle is null || !ReadBand(worker.Handle, _bands[band], worker.Raster))
                    {
                        Fail($"칸 줄 {_bands[band].BlockTop} 을 읽지 못했다");
                        loop.Stop();
                        return worker;
                    }

                    Publish(Interlocked.Increment(ref _bandsDone));
                    return worker;
                },
                worker =>
                {
                    if (worker.Handle is not null)
                    {
                        _owner._handles.Add(worker.Handle);
                    }
                });

            // A read failure wins over cancellation when both happened.
            if (_failed != 0)
            {
                return RasterError.Unreadable;
            }

            return ct.IsCancellationRequested ? RasterError.Canceled : RasterError.None;
        }

        private void Fail(string detail)
        {
            // Only the first failing band's detail is kept; later failures just set the flag
            // again.
            if (Interlocked.Exchange(ref _failed, 1) == 0)
            {
                Detail = detail;
            }
        }

        /// <summary>
        /// 띠 하나가 걸친 칸들을 읽어 출력의 제 줄에 옮긴다.
        /// </summary>
        private bool ReadBand(Tiff tif, RasterBand band, int[] raster)
        {
            int step = _level.SampleStep;
            int blockWidth = _grid.BlockWidth;
            // Finds the block columns the region covers in source pixels. With X=100, Width=50,
            // step 2 and 256-wide blocks, source columns 200 to 298 span block columns 0 and 1.
            int firstColumn = _region.X * step / blockWidth;
            int lastColumn = (_region.X + _region.Width - 1) * step / blockWidth;
            // libtiff fills a block bottom-up: a tile always over its full height, the last strip
            // over the rows the image still has.
            int filledRows = _grid.IsTiled ? _grid.BlockHeight : Math.Min(_grid.BlockHeight, _sourceHeight - band.BlockTop);

            for (int column = firstColumn; column <= lastColumn; column++)
            {
                bool read = _grid.IsTiled
                    ? tif.ReadRGBATile(column * blockWidth, band.BlockTop, raster)
                    : tif.ReadRGBAStrip(band.BlockTop, raster);
                if (!read)
                {
                    return false;
                }

                Interlocked.Increment(ref _blocksRead);

                // Output columns whose source column falls in this block.
                int blockLeft = column * blockWidth;
                // Output column x samples source column (X+x)·step, so the range runs from
                // ceil(blockLeft/step)−X up to the next block's start. In the example above, block
                // 0 serves x 0 to 27 and block 1 serves x 28 to 49, because (256+1)/2−100 is 28.
                int from = Math.Max(0, (blockLeft + step - 1) / step - _region.X);
                int to = Math.Min(_region.Width, (blockLeft + blockWidth + step - 1) / step - _region.X);

                for (int i = band.RowFrom; i < band.RowTo; i++)
                {
                    // Flips the row because the raster is filled bottom-up, then subtracts
                    // blockLeft so that adding an absolute source column gives an index inside the
                    // block.
                    int source = (filledRows - 1 - (_rows[i] - band.BlockTop)) * blockWidth - blockLeft;
                    Span<byte> target = _output.RowSpan(i);
                    for (int x = from; x < to; x++)
                    {
                        // Packed as R | G << 8 | B << 16 | A << 24, alpha already associated.
                        int pixel = raster[source + (_region.X + x) * step];
                        int at = x * 4;
                        // Reorders RGBA into the BGRA byte order of the output buffer.
                        target[at] = (byte)(pixel >> 16);
                        target[at + 1] = (byte)(pixel >> 8);
                        target[at + 2] = (byte)pixel;
                        target[at + 3] = (byte)(pixel >> 24);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// 띠의 절반이 읽히면 그때까지의 픽셀을 사본으로 미리보기에 넘긴다 — 한 번뿐이고, 마지막 결과와는 읽은 칸 수 0 으로 구별된다.
        /// </summary>
        private void Publish(int done)
        {
            // Fires once, when the completed count reaches half the band count: with 5 bands that
            // is after the second. Bands finish in any order, so the copy holds whichever bands
            // completed first.
            if (_preview is null || _bands.Length < 2 || done != _bands.Length / 2)
            {
                return;
            }

            PixelBuffer copy = _pool.Rent(_region.Width, _region.Height, PixelFormat.Bgra32Premul);
            _output.AsReadOnlySpan().CopyTo(copy.AsSpan());
            // A BlocksRead of 0 and DecodePreview(1, 2) mark this result as a halfway preview
            // rather than the final read.
            var result = RasterReadResult.Ok(copy, in _level, in _region, 0L, _owner._opaque[_level.Index]);
            _preview.Publish(in result, new DecodePreview(1, 2));
        }
    }
}
