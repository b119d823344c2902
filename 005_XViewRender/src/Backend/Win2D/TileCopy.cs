namespace XView.Render.Backend.Win2D;

/// <summary>
/// Copies one rectangle out of decoded BGRA storage into platform tile bytes. A full-width tile uses a
/// single contiguous Span copy; partial tiles copy only their rows and never a whole-frame buffer.
/// </summary>
internal static class TileCopy
{
    public static void Copy(ReadOnlySpan<byte> pixels, int stride, in TileRect tile, Span<byte> destination)
    {
        var row = tile.Width * 4;
        // Only when the tile starts at column zero and its row bytes equal the stride are its rows
        // contiguous, so one slice covers them all.
        if (tile.X == 0 && row == stride)
        {
            pixels.Slice(tile.Y * stride, row * tile.Height).CopyTo(destination);
            return;
        }

        for (var y = 0; y < tile.Height; y++)
        {
            // Byte offset of the tile's first pixel in this row: e.g. stride 4096, tile at (16,
            // 8), row 2 gives 10*4096 + 64.
            var source = (tile.Y + y) * stride + (tile.X * 4);
            // Destination rows are packed at the tile width with no padding.
            pixels.Slice(source, row).CopyTo(destination.Slice(y * row, row));
        }
    }
}
