/*
 * Turns a pixel lease into a tiled Win2D texture. For each tile the shared staging buffer is
 * refilled with that tile's bytes and a CanvasBitmap is created from it as BGRA8 at 96 DPI, with
 * alpha ignored when opaque and premultiplied otherwise. Because one buffer is reused, each bitmap
 * is created before the next tile is filled.
 */
using Microsoft.Graphics.Canvas;
using Windows.Graphics.DirectX;
using Windows.Storage.Streams;
using XView.Abstractions;

namespace XView.Render.Backend.Win2D;

internal sealed class Win2DTileUploader
{
    private readonly Win2DUploadStaging _staging = new();

    public long StagingBytes => _staging.CapacityBytes;

    /// <summary>
    /// 조각 하나라도 올리지 못하면 예외를 던진다.
    /// </summary>
    public Win2DTexture Upload(CanvasDevice device, in PixelLease lease, ReadOnlySpan<TileRect> tiles)
    {
        ArgumentNullException.ThrowIfNull(device);

        if (tiles.IsEmpty)
        {
            // The backend rejects empty tile lists before calling, so reaching this is an argument
            // error.
            throw new ArgumentException("조각이 하나도 없다. TileMath 가 0을 반환했다는 뜻이다.", nameof(tiles));
        }

        var bitmaps = new CanvasBitmap[tiles.Length];
        var rects = new TileRect[tiles.Length];

        try
        {
            for (int index = 0; index < tiles.Length; index++)
            {
                var tile = tiles[index];
                var buffer = _staging.Fill(lease.Pixels, lease.Stride, tile);
                bitmaps[index] = CanvasBitmap.CreateFromBytes(
                    device,
                    buffer,
                    tile.Width,
                    tile.Height,
                    DirectXPixelFormat.B8G8R8A8UIntNormalized,
                    dpi: 96f,
                    alpha: lease.IsOpaque ? CanvasAlphaMode.Ignore : CanvasAlphaMode.Premultiplied);
                rects[index] = tile;
            }
        }
        catch
        {
            for (int index = 0; index < bitmaps.Length; index++)
            {
                bitmaps[index]?.Dispose();
            }

            throw;
        }

        // Size, source size and orientation come from the lease, not from the tiles.
        return new Win2DTexture(bitmaps, rects, lease.Width, lease.Height, lease.SourceSize, lease.Orientation, lease.IsOpaque);
    }

    /// <summary>
    /// Uploads the whole image as one tile with Normal orientation and a source size equal to its
    /// pixel size; validation is left to the caller and the staging buffer.
    /// </summary>
    public Win2DTexture UploadSingle(CanvasDevice device, ReadOnlySpan<byte> pixels, int stride, int width, int height, bool isOpaque)
    {
        ArgumentNullException.ThrowIfNull(device);
        var full = new TileRect(0, 0, width, height);
        var buffer = _staging.Fill(pixels, stride, full);
        var alpha = isOpaque ? CanvasAlphaMode.Ignore : CanvasAlphaMode.Premultiplied;
        var bitmap = CanvasBitmap.CreateFromBytes(
            device,
            buffer,
            width,
            height,
            DirectXPixelFormat.B8G8R8A8UIntNormalized,
            dpi: 96f,
            alpha: alpha);
        return new Win2DTexture(
            [bitmap],
            [full],
            width,
            height,
            new PageDimensions(width, height),
            ImageOrientation.Normal,
            isOpaque);
    }
}
