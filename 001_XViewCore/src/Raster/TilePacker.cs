using System;

namespace XView.Core.Raster;

/// <summary>
/// Packs BGRA pixels (B,G,R,A) into an RGB tile for JPEG encoding, extending boundary
/// tiles from the nearest decoded column and row with TileEdgeExtender.
/// </summary>
internal static class TilePacker
{
    public static void Pack(ReadOnlySpan<byte> band, int bandStride, int left, int columns, int rows, int tileSize, Span<byte> tile)
    {
        // Destination rows are 3 bytes per pixel at full tile width regardless of columns.
        int rowBytes = tileSize * 3;

        for (int row = 0; row < rows; row++)
        {
            // The band is four bytes per pixel, starting at pixel column left.
            ReadOnlySpan<byte> source = band.Slice((row * bandStride) + (left * 4), columns * 4);
            Span<byte> destination = tile.Slice(row * rowBytes, rowBytes);

            for (int pixel = 0; pixel < columns; pixel++)
            {
                int s = pixel * 4;
                int d = pixel * 3;
                // BGRA to RGB: red comes from byte 2 and blue from byte 0; alpha is dropped.
                destination[d] = source[s + 2];
                destination[d + 1] = source[s + 1];
                destination[d + 2] = source[s];
            }
        }

        TileEdgeExtender.Extend(tile, columns, rows, tileSize, 3);
    }
}
