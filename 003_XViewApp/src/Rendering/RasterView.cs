namespace XView.App.Rendering;

using XView.Abstractions;
using XView.Core.Raster;
using XView.Render.Viewport;

/// <summary>one document being shown as a whole page, and the reader it is read through</summary>
internal sealed class RasterView : IAsyncDisposable
{
    private readonly RasterTileReader _reader;
    private int _closed;

    public RasterView(RasterTileReader ownedReader, string title)
    {
        ArgumentNullException.ThrowIfNull(ownedReader);
        ArgumentException.ThrowIfNullOrEmpty(title);

        _reader = ownedReader;
        Title = title;
        // The content size is set once. A swap keeps FullSize the same, so it stays valid.
        Viewport.SetContentSize(ownedReader.FullSize.Width, ownedReader.FullSize.Height);
    }

    public string Title { get; }

    public PageDimensions FullSize => _reader.FullSize;

    /// <remarks>whatever the warming pass has turned the reader into since the last read</remarks>
    public RasterPyramid Levels => _reader.Levels;

    public RasterTileReader Reader => _reader;

    public ViewportState Viewport { get; } = new();

    public bool IsClosed => Volatile.Read(in _closed) != 0;

    public async ValueTask DisposeAsync()
    {
        // Only the first caller disposes the reader. IsClosed is true from this moment, before the
        // reader has finished closing.
        if (Interlocked.Exchange(ref _closed, 1) != 0)
        {
            return;
        }

        await _reader.DisposeAsync().ConfigureAwait(false);
    }
}
