using System;

namespace XView.Core.Raster;

/// <summary>
/// Extends a packed tile to full size for compression. A boundary tile only has
/// columns x rows decoded pixels. The rest of the tile is filled by repeating the
/// nearest decoded column and row, so a boundary tile compresses the way an interior
/// tile does. A tile with no decoded columns or rows is cleared to zero.
/// </summary>
internal static class TileEdgeExtender
{
    public static void Extend(Span<byte> tile, int columns, int rows, int tileSize, int samples)
    {
        // Each tile row holds tileSize pixels of samples bytes, so a 256 px tile of 3 samples has
        // a 768-byte stride.
        int stride = tileSize * samples;
        int decodedRows = Math.Min(rows, tileSize);

        // Only decoded rows are widened; rows beyond them are copied whole afterwards, so they
        // already carry the widened edge.
        for (int row = 0; row < decodedRows; row++)
        {
            ExtendRight(tile.Slice(row * stride, stride), columns, tileSize, samples);
        }

        // Runs after the rightward pass so the copied bottom row includes its padded columns.
        ExtendDown(tile, rows, stride, tileSize);
    }

    // No decoded pixels means nothing to repeat; the row is cleared.
    private static void ExtendRight(Span<byte> row, int columns, int tileSize, int samples)
    {
        if (columns >= tileSize)
        {
            return;
        }

        if (columns <= 0)
        {
            row.Clear();
            return;
        }

        // The last decoded pixel is the source for every padded column; columns must not exceed
        // tileSize.
        ReadOnlySpan<byte> edge = row.Slice((columns - 1) * samples, samples);

        for (int column = columns; column < tileSize; column++)
        {
            edge.CopyTo(row.Slice(column * samples, samples));
        }
    }

    // Whole rows, not column by column.
    private static void ExtendDown(Span<byte> tile, int rows, int stride, int tileSize)
    {
        if (rows >= tileSize)
        {
            return;
        }

        if (rows <= 0)
        {
            tile.Clear();
            return;
        }

        // Copies the last decoded row, already widened, into every row below it.
        ReadOnlySpan<byte> edge = tile.Slice((rows - 1) * stride, stride);

        for (int row = rows; row < tileSize; row++)
        {
            edge.CopyTo(tile.Slice(row * stride, stride));
        }
    }
}
