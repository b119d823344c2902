namespace XView.App.Rendering;

using XView.Abstractions;
using XView.Core.Raster;

/// <summary>serializes region reads from the render thread with one tier swap from the warming thread</summary>
internal sealed class RasterTileReader : IAsyncDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _closing = new();
    private readonly IBufferPool _pool;
    private IRasterReader _reader;
    private RasterPyramid _levels;
    private bool _closed;

    public RasterTileReader(IRasterReader ownedReader, IBufferPool pool)
    {
        ArgumentNullException.ThrowIfNull(ownedReader);
        ArgumentNullException.ThrowIfNull(pool);

        _reader = ownedReader;
        _pool = pool;
        FullSize = ownedReader.FullSize;
        _levels = ownedReader.Levels;
    }

    public PageDimensions FullSize { get; }

    public RasterPyramid Levels => _levels;

    /// <remarks>
    /// replaces the current reader with another one of the same size. it takes the read gate, so no
    /// region read can straddle the swap: `Levels` only changes once no `ReadRegion` is still inside
    /// the reader that is being replaced. it returns `false` without taking the replacement when the
    /// tile reader has already been closed; the replacement is then disposed here instead of leaked.
    /// </remarks>
    public async Task<bool> SwapAsync(IRasterReader ownedReplacement)
    {
        ArgumentNullException.ThrowIfNull(ownedReplacement);

        if (ownedReplacement.FullSize != FullSize)
        {
            // not interchangeable: the caller has to decide what a surface of another size means
            ownedReplacement.Dispose();
            return false;
        }

        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (_closed)
            {
                ownedReplacement.Dispose();
                return false;
            }

            var superseded = _reader;
            _reader = ownedReplacement;
            _levels = ownedReplacement.Levels;
            superseded.Dispose();
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>decodes one page region at a time on the thread pool</summary>
    /// <remarks>
    /// the task itself is not cancellable; `DisposeAsync` cancels the read token, and a read that finds
    /// the reader closed returns `Canceled` instead of throwing.
    /// </remarks>
    public Task<RasterReadResult> ReadAsync(int levelIndex, RasterRegion region, IRasterPreviewSink? preview = null)
        => Task.Run(() => ReadCoreAsync(levelIndex, region, preview), CancellationToken.None);

    private async Task<RasterReadResult> ReadCoreAsync(int levelIndex, RasterRegion region, IRasterPreviewSink? preview)
    {
        if (_closing.IsCancellationRequested)
        {
            return RasterReadResult.Fail(RasterError.Canceled, null);
        }

        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (_closing.IsCancellationRequested)
            {
                return RasterReadResult.Fail(RasterError.Canceled, null);
            }

            try
            {
                return preview is not null && _reader is IProgressiveRasterReader progressive
                    ? progressive.ReadRegion(levelIndex, region, _pool, preview, _closing.Token)
                    : _reader.ReadRegion(levelIndex, region, _pool, _closing.Token);
            }
            catch (ObjectDisposedException)
            {
                return RasterReadResult.Fail(RasterError.Canceled, null);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_closed)
        {
            return;
        }

        _closed = true;

        await _closing.CancelAsync().ConfigureAwait(false);

        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            _reader.Dispose();
            _pool.Trim(0);
        }
        finally
        {
            // The gate stays undisposed: a swap or read still waiting on it, or arriving later, takes
            // it, finds the reader closed and returns false or Canceled. Its wait handle is never made.
            _gate.Release();
            _closing.Dispose();
        }
    }
}
