/*
 * Holds the Win2D bitmaps of one uploaded image split into tiles, with each tile's rectangle in
 * the full image's pixel space; Tiles and Rects share indexes. The texture owns its bitmaps:
 * Dispose frees each once and marks the texture lost, while MarkLost only marks it, and the tile
 * drawer skips lost textures.
 */
using Microsoft.Graphics.Canvas;
using XView.Abstractions;

namespace XView.Render.Backend.Win2D;

internal sealed class Win2DTexture : ITexture, IDisposable
{
    private readonly CanvasBitmap[] _tiles;
    private readonly TileRect[] _rects;
    private bool _disposed;

    public Win2DTexture(
        CanvasBitmap[] ownedTiles,
        TileRect[] rects,
        int pixelWidth,
        int pixelHeight,
        PageDimensions sourceSize,
        ImageOrientation orientation,
        bool isOpaque)
    {
        ArgumentNullException.ThrowIfNull(ownedTiles);
        ArgumentNullException.ThrowIfNull(rects);

        _tiles = ownedTiles;
        _rects = rects;
        PixelWidth = pixelWidth;
        PixelHeight = pixelHeight;
        SourceSize = sourceSize;
        Orientation = orientation;
        IsOpaque = isOpaque;
        // Counts 4 bytes per pixel for the whole image whatever the tiling, e.g. 1000 × 1500 gives
        // 6000000.
        ByteLength = (long)pixelWidth * pixelHeight * 4L;
    }

    public int PixelWidth { get; }
    public int PixelHeight { get; }
    public PageDimensions SourceSize { get; }
    public ImageOrientation Orientation { get; }
    public bool IsOpaque { get; }
    public long ByteLength { get; }
    public int TileCount => _tiles.Length;
    public bool IsLost { get; private set; }

    public ReadOnlySpan<CanvasBitmap> Tiles => _tiles;

    public ReadOnlySpan<TileRect> Rects => _rects;

    public void MarkLost() => IsLost = true;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        IsLost = true;

        for (int index = 0; index < _tiles.Length; index++)
        {
            _tiles[index]?.Dispose();
        }
    }
}
